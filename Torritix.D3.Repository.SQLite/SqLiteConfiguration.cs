/*
 * Migrations configuration used by InitializeDatabaseTables: no coded migrations, the schema is
 * built by an automatic migration through SqLiteMigrationSqlGenerator.
 */
using System.Data.Entity.Migrations;

namespace Torritix.D3.Repository.SQLite
{
	public sealed class SqLiteConfiguration : DbMigrationsConfiguration<ClientDatabaseContext>
	{
		public SqLiteConfiguration()
		{
			AutomaticMigrationsEnabled = true;
			SetSqlGenerator(ClientDatabaseConfiguration.ProviderName, new SqLiteMigrationSqlGenerator());
		}
	}
}
