/*
 * Checks that a MetadataManager on a fresh SQLite database gathers this machine's metadata, saves
 * it, and afterwards finds nothing new to save. The database is seeded with one Application row,
 * and the expected client version matches that row's Version. The test changes the UI culture
 * before gathering. The finally block restores the culture and deletes the database, so neither
 * the culture nor the file carries over to other tests.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository.SQLite;
using Xunit;
using MetadataKeys = Torritix.D3.Core.Constants.Metadata;

namespace Torritix.D3.Tests
{
    public class MetadataTests
    {
        [Fact]
        public async Task MetadataManager_GathersThisMachinesMetadataAndSavesIt()
        {
            // The N-format Guid suffix gives each run a database name of its own, so runs never
            // share a file.
            var repository = new ClientDataSQLiteRepository("MetadataTests" + Guid.NewGuid().ToString("N"));
            // Saved so the finally block can restore the UI culture this test changes.
            var uiCulture = CultureInfo.CurrentUICulture;
            try
            {
                // A display language of another country than the location (the kernel32 stand-in's, 244).
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                repository.CreateDatabaseIfNotExist();
                repository.InitializeDatabaseTables();
                repository.Insert(new Application { Name = "Torritix Digital Delivery", Version = "1.0.0.0", InstallDate = DateTime.Now });
                var manager = new WinSvc.MetadataManager.MetadataManager(repository, new Win32Logging());

                var gathered = await manager.GatherMetadata();
                // Flattens every gathered item's Field list into a name-to-value map. ToDictionary
                // throws on a repeated name, so this also checks that field names are unique.
                var values = gathered.SelectMany(m => m.Field).ToDictionary(f => f.Name, f => f.Value);

                // Values from wmi.xml (the WMI stand-in) and from this process.
                Assert.Equal("7TQK2M3", values[MetadataKeys.MetadataServiceTag]);
                Assert.Equal("CNWSC0012300A5", values[MetadataKeys.MetadataMotherboardId]);
                Assert.Equal("XPS 13 9310", values[MetadataKeys.MetadataPlatformName]);
                Assert.Equal("XPS", values[MetadataKeys.MetadataLineOfBusiness]);
                Assert.Equal("Microsoft Windows 11 Home", values[MetadataKeys.MetadataOsName]);
                Assert.Equal("244", values[MetadataKeys.MetadataGeoId]);
                Assert.Equal("1.0.0.0", values[MetadataKeys.MetadataClientVersion]);
                // These values differ between runs, so only their format is checked. The date is
                // parsed with the invariant culture, not with the de-DE culture set above.
                Assert.True(Guid.TryParse(values[MetadataKeys.MetadataUuid], out _));
                Assert.True(DateTime.TryParse(values[MetadataKeys.MetadataOobeDate], CultureInfo.InvariantCulture, DateTimeStyles.None, out _));

                await manager.SaveMetadata(gathered);

                // Only fields linked to a metadata row (MetadataRefId above zero) are read back.
                // Each gathered name must then match exactly one stored field, because Single
                // throws on none and on several.
                var stored = await repository.WhereAsync<NeonField>(nf => nf.MetadataRefId > 0);
                foreach (var pair in values)
                {
                    Assert.Equal(pair.Value, stored.Single(f => f.Name == pair.Key).Value);
                }

                // Stored and unchanged, so nothing is left to save.
                Assert.Empty(await manager.GatherMetadata());
            }
            finally
            {
                CultureInfo.CurrentUICulture = uiCulture;
                await repository.DeleteDatabase();
            }
        }
    }
}
