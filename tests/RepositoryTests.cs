/*
 * Exercises the SQLite client repository through IClientDataRepository in three ways. The first is
 * a full insert, read, update and delete cycle on an Application with its ClientConfiguration. The
 * second stores a new plugin task, with its configuration and a field, through EntityUpdateHelper.
 * The third checks how failed saves are reported: some operations throw a DataException and others
 * return null. Each test builds its own uniquely named database with CreateDatabase and deletes it
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.Repository.SQLite;
using Xunit;

namespace Torritix.D3.Tests
{
    // The database a context opens is process-wide (ClientDatabaseContext.DbName), so tests that
    // use a repository run one at a time.
    [Collection("Database")]
    public class RepositoryTests
    {
        /// <summary>
        /// Gets the repository as the service does (MEF, with the "DbName" value exported) on a
        /// database of its own, then creates the file and builds the tables.
        /// </summary>
        private static IClientDataRepository CreateDatabase()
        {
            // The catalog covers every type in the repository's assembly, so the repository comes
            // from the same exports the service composes.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(ClientDataSQLiteRepository).Assembly));
            // The "DbName" value is added before GetExportedValue, so it is in the container when
            // the repository is composed.
            container.ComposeExportedValue("DbName", "RepositoryTest" + Guid.NewGuid().ToString("N"));
            var repository = container.GetExportedValue<IClientDataRepository>();

            Assert.True(repository.CreateDatabaseIfNotExist());
            // Tables are built only after CreateDatabaseIfNotExist has reported success for the
            // new file.
            repository.InitializeDatabaseTables();
            return repository;
        }

        [Fact]
        public async Task Repository_InsertsReadsUpdatesAndDeletesAnApplication()
        {
            var repository = CreateDatabase();

            repository.Insert(new Application
            {
                Name = "Torritix Digital Delivery",
                Version = "1.0.0.0",
                InstallDate = DateTime.Now,
                ClientConfiguration = new ClientConfiguration { FirstRunDate = DateTime.UtcNow, SharedSecret = string.Empty, DataCenterId = 1 }
            });
            Assert.True(repository.IsDatabaseInitialized());

            // WhereIncludes loads the ClientConfiguration along with the row, so DataCenterId is
            // read from the stored configuration and not from the object that was inserted.
            var application = repository.WhereIncludes<Application>(a => a.Name == "Torritix Digital Delivery", a => a.ClientConfiguration).Single();
            Assert.Equal(1, application.ClientConfiguration.DataCenterId);

            application.Version = "2.0.0.0";
            await repository.UpdateAsync(application);
            // GetById reads the row again, so the assertion checks what UpdateAsync actually
            // stored.
            Assert.Equal("2.0.0.0", repository.GetById<Application>(application.Id).Version);

            repository.Delete(application);
            Assert.Empty(repository.Select<Application>());

            // DeleteDatabase must report success, and DatabaseExists must then return false for
            // the same repository.
            Assert.True(await repository.DeleteDatabase());
            Assert.False(repository.DatabaseExists());
        }

        [Fact]
        public async Task EntityUpdateHelper_StoresANewChildRow()
        {
            var repository = CreateDatabase();
            // The plugin is inserted first so that it has an Id the task can carry in
            // PluginTaskRefId.
            var plugin = new Plugin { Name = "TestPlugin", Version = "1.0" };
            repository.Insert(plugin);

            plugin.Tasks = new List<PluginTask>
            {
                new PluginTask
                {
                    Name = "TestTask",
                    PluginTaskRefId = plugin.Id,
                    Configuration = new PluginTaskConfiguration
                    {
                        ExecutingInterval = 60,
                        PluginTaskConfigurationMetadata = new List<NeonField> { new NeonField("Interval", "30", "Number") }
                    }
                }
            };
            // The whole graph (plugin, new task, its configuration and one field) is handed over
            // in one call. The asserts below check that each level was stored and linked to the
            // level above it.
            EntityUpdateHelper.UpdatePluginEntity(repository, plugin);

            // Each new row is stored once and linked to its parent.
            var task = repository.Where<PluginTask>(t => t.PluginTaskRefId == plugin.Id).Single();
            // Single over the whole NeonField table fails if the field was written more than once.
            var field = repository.Select<NeonField>().Single();
            Assert.Equal(task.ConfigurationId, field.PluginTaskConfigurationId);
            Assert.Equal("30", field.Value);
            // Likewise, the configuration must exist as exactly one row.
            Assert.Single(repository.Select<PluginTaskConfiguration>());

            await repository.DeleteDatabase();
        }

        [Fact]
        public async Task Repository_ReportsAFailedSaveAndStoresANewRowOnUpdate()
        {
            var repository = CreateDatabase();
            // 46 characters is one more than the 45 that the Version column accepts, which makes
            // every save below fail.
            var tooLong = new string('1', 46);

            // An update of a row not yet stored inserts it and returns it.
            var application = await repository.UpdateAsync(new Application { Name = "Torritix Digital Delivery", Version = "1.0.0.0" });
            Assert.Equal("1.0.0.0", repository.GetById<Application>(application.Id).Version);

            // A Version over its 45 characters fails the save.
            Assert.ThrowsAny<DataException>(() => repository.Insert(new Application { Name = "Other", Version = tooLong }));
            await Assert.ThrowsAnyAsync<DataException>(() => repository.InsertAsync(new Application { Name = "Other", Version = tooLong }));
            application.Version = tooLong;
            // Both update forms report the failed save by returning null, while the insert and
            // delete forms throw a DataException. Select afterwards still holds only the first
            // row, so neither failed insert nor failed update was kept.
            Assert.Null(await repository.UpdateAsync(application));
            Assert.Null(repository.Update(application));
            Assert.Single(repository.Select<Application>());

            // Deleting a row that is gone affects none, which fails the save.
            repository.Delete(application);
            // The first Delete removed the row, so both this synchronous delete and the
            // asynchronous one below affect no rows and throw.
            Assert.ThrowsAny<DataException>(() => repository.Delete(application));
            await Assert.ThrowsAnyAsync<DataException>(() => repository.DeleteAsync(application));

            await repository.DeleteDatabase();
        }
    }
}
