/*
 * Tests the registry helper's save, existence, read and delete calls and the serialization
 * provider's XML round trip. Each registry test uses a GUID-suffixed setting name so that runs do
 * not share state.
 */
using System;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Models;
using Xunit;

namespace Torritix.D3.Tests
{
    public class CoreTests
    {
        [Fact]
        public void RegistryHelper_SavesReadsAndDeletesASetting()
        {
            var registry = new RegistryHelper();
            var name = "TestSetting" + Guid.NewGuid().ToString("N");

            registry.SaveSetting(name, 42);
            Assert.True(registry.SettingExists(name));
            Assert.Equal(42, registry.GetSetting(name, 0));

            registry.DeleteSetting(name);
            Assert.False(registry.SettingExists(name));
            // Once the setting is deleted, the read falls back to the supplied default, 7, instead
            // of the earlier 42.
            Assert.Equal(7, registry.GetSetting(name, 7));
        }

        [Fact]
        public void RegistryHelper_KeepsDatesAsDays()
        {
            var registry = new RegistryHelper();
            var name = "TestDate" + Guid.NewGuid().ToString("N");

            registry.SaveSetting(name, new DateTime(2024, 3, 5, 13, 14, 15));
            // The time of day is expected to be dropped when the value is saved or read back,
            // leaving midnight of the same day.
            Assert.Equal(new DateTime(2024, 3, 5), registry.GetSetting(name, DateTime.MinValue));
            registry.DeleteSetting(name);
        }

        [Fact]
        public void ObjectSerializationProvider_RoundTripsXml()
        {
            var provider = new ObjectSerializationProvider();
            var item = new ManifestItem { Name = "Installer", Value = "http://127.0.0.1/file.msi" };

            var xml = provider.Serialize(item);
            // Deserializing the provider's own output must give back both properties unchanged.
            var back = provider.Deserialize<ManifestItem>(xml);

            Assert.Equal("Installer", back.Name);
            Assert.Equal("http://127.0.0.1/file.msi", back.Value);
        }
    }
}
