/*
 * Registers System.Data.SQLite with EF6 in code (there is no app.config provider section). The
 * netstandard SQLiteConnection reports no provider factory, so the resolver answers it directly.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Torritix.D3.Repository.SQLite
{
	public class ClientDatabaseConfiguration : DbConfiguration
	{
		public const string ProviderName = "System.Data.SQLite";

		public ClientDatabaseConfiguration()
		{
			SetProviderFactory(ProviderName, SQLiteFactory.Instance);
			SetProviderServices(ProviderName, (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
			SetProviderFactoryResolver(new ProviderFactoryResolver());
		}

		private class ProviderFactoryResolver : IDbProviderFactoryResolver
		{
			public DbProviderFactory ResolveProviderFactory(DbConnection connection)
			{
				return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
			}
		}
	}
}
