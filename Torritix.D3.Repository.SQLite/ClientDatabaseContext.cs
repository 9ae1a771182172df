/*
 * The EF6 context over the Core models, opened on the SQLite file DbName.sqlite in SqlitePath
 * with the options of Constants.File.SqliteConnectionString.
 */
using D3Constants = Torritix.D3.Core.Constants;
using Torritix.D3.Core.Models;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;

namespace Torritix.D3.Repository.SQLite
{
	[DbConfigurationType(typeof(ClientDatabaseConfiguration))]
	public class ClientDatabaseContext : DbContext
	{
		/// <summary>
		/// The database file that new contexts open; the repository sets it to its DbName.
		/// </summary>
		public static string DbName { get; set; } = D3Constants.File.DefaultClientDatabaseName;

		public ClientDatabaseContext()
			: base(new SQLiteConnection(new SQLiteConnectionStringBuilder(D3Constants.File.SqliteConnectionString)
			{
				DataSource = Path.Combine(D3Constants.File.SqlitePath, DbName + D3Constants.File.SqliteFileType)
			}.ConnectionString), true)
		{
			// Each call uses a short-lived context, so entities stay plain objects without lazy loading.
			Configuration.ProxyCreationEnabled = false;
		}

		public DbSet<Application> Applications { get; set; }
		public DbSet<ClientApplication> ClientApplications { get; set; }
		public DbSet<ClientApplicationGuidance> ClientApplicationGuidances { get; set; }
		public DbSet<ClientApplicationGuidanceStepGroup> ClientApplicationGuidanceStepGroups { get; set; }
		public DbSet<ClientApplicationGuidanceStep> ClientApplicationGuidanceSteps { get; set; }
		public DbSet<ClientConfiguration> ClientConfigurations { get; set; }
		public DbSet<Download> Downloads { get; set; }
		public DbSet<Error> Errors { get; set; }
		public DbSet<Install> Installs { get; set; }
		public DbSet<Logs> Logs { get; set; }
		public DbSet<ManifestItem> ManifestItems { get; set; }
		public DbSet<Message> Messages { get; set; }
		public DbSet<MetaDataRuleModel> MetaDataRuleModels { get; set; }
		public DbSet<Metadata> Metadata { get; set; }
		public DbSet<NeonField> NeonFields { get; set; }
		public DbSet<Notification> Notifications { get; set; }
		public DbSet<Plugin> Plugins { get; set; }
		public DbSet<PluginLog> PluginLogs { get; set; }
		public DbSet<PluginTask> PluginTasks { get; set; }
		public DbSet<PluginTaskConfiguration> PluginTaskConfigurations { get; set; }
		public DbSet<Settings> Settings { get; set; }
	}
}
