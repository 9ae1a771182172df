/*
 * Collects a fixed set of machine metadata values and stores the ones that changed. GatherMetadata
 * loads every stored NeonField with a positive MetadataRefId. For each known metadata name it
 * finds the matching stored field and passes that field's previous value to a reader object. It
 * then awaits the reader's current value and wraps it in a Metadata record holding one NeonField,
 * and records flagged as changed go into the result in a fixed order. SaveMetadata takes such a
 * list and inserts or updates each record through the repository, depending on its Id. Both
 * methods use only the repository and logger held by the base class.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.MetadataManager
{
    /// <summary>
    /// MEF exports this type under the MetadataManagerBase contract, so importers of the base type
    /// receive this implementation.
    /// </summary>
    [Export(typeof(MetadataManagerBase))]
    public sealed class MetadataManager : MetadataManagerBase
    {
        /// <summary>
        /// MEF calls this constructor and supplies the repository and logger from the container;
        /// both are handed straight to the base class, which exposes them as Repository and Logger.
        /// </summary>
        [ImportingConstructor]
        public MetadataManager(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger) { }

        /// <summary>
        /// Returns only records whose ValueHasChanged is true, so an empty list means nothing is to
        /// be saved. Reads run one after another in the order written, each awaited before the next
        /// starts.
        /// </summary>
        public override async Task<List<global::Torritix.D3.Core.Models.Metadata>> GatherMetadata()
        {
            // get metadata fields that have defined properties and metadata
            var data = await Repository.WhereAsync<NeonField>(nf => nf.MetadataRefId > 0).ConfigureAwait(false);
            // Records are appended in the order of the regions below, so the caller sees service
            // tag first and OS version last.
            var result = new List<global::Torritix.D3.Core.Models.Metadata>();

            #region Service Tag
            // Lookup is by name, ignoring case, and takes the first match. If two stored fields
            // share a name, the later ones are ignored. If none matches, serviceTag is null and
            // every value taken from it below falls back to its default.
            var serviceTag = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataServiceTag, System.StringComparison.OrdinalIgnoreCase));
			// The stored value, or null when no field was found, is given to the reader so it has
			// something to compare the fresh value against.
			var newServiceTag = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.ServiceTag(serviceTag?.Value, Logger);

            // Object-initializer members are assigned in the order written, so ValueHasChanged is
            // read only after GetValue has been awaited inside Field. Any flag GetValue sets is
            // therefore seen here, and moving that line above Field would lose this ordering.
            var serviceTagRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                // The record Id is the stored field's MetadataRefId, not the field's own Id.
                // Because the query kept only MetadataRefId > 0, a found field gives a positive Id
                // and no match gives 0. SaveMetadata relies on this to choose between update and
                // insert.
                Id = serviceTag?.MetadataRefId ?? default(int),
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        // When no stored field exists, both the field Id and MetadataRefId become
                        // 0, marking it as not yet stored.
                        Id = serviceTag?.Id ?? default(int),
                        MetadataRefId = serviceTag?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataServiceTag,
                        Value = await newServiceTag.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newServiceTag.ValueHasChanged,
                Scope = MetadataScope.InstanceScope
            };
             // Unchanged values are dropped here, so SaveMetadata never rewrites them.
             if (serviceTagRecord.ValueHasChanged) { result.Add(serviceTagRecord); }
            #endregion

            #region Motherboard Id
            // Same case-insensitive first-match lookup as for the service tag; a null result makes
            // the Ids below 0.
            var platformMotherboardId = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataMotherboardId, System.StringComparison.OrdinalIgnoreCase));
            // Receives the previously stored value, or null, for comparison with the machine's
            // current one.
            var motherboardId = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.MotherboardId(platformMotherboardId?.Value, Logger);

            // Same single-field record shape as the service tag, with instance scope and a string
            // value.
            var motherboardIdRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformMotherboardId?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformMotherboardId?.Id ?? default(int),
                        MetadataRefId = platformMotherboardId?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataMotherboardId,
                        Value = await motherboardId.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = motherboardId.ValueHasChanged
            };
            // Only a record whose ValueHasChanged is true is added to the result.
            if (motherboardIdRecord.ValueHasChanged) { result.Add(motherboardIdRecord); }
            #endregion

            #region UUID
            // Finds the stored UUID field by name, ignoring case; if several match, the first one
            // is used.
            var platformUuid = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataUuid, System.StringComparison.OrdinalIgnoreCase));
			// The reader is given the stored value, or null when the field has never been saved.
			var uuid = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.Uuid(platformUuid?.Value, Logger);

            var uuidRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformUuid?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformUuid?.Id ?? default(int),
                        MetadataRefId = platformUuid?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataUuid,
                        Value = await uuid.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = uuid.ValueHasChanged
            };
            // Only a record whose ValueHasChanged is true is added to the result.
            if (uuidRecord.ValueHasChanged) { result.Add(uuidRecord); }
            #endregion

            #region Platform Name
            // Finds the stored platform name field by name, ignoring case; no match leaves
            // platformNodeName null.
            var platformNodeName = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataPlatformName, System.StringComparison.OrdinalIgnoreCase));
			var newPlatformName = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.PlatformName(platformNodeName?.Value, Logger);

            // ValueHasChanged is assigned last, after GetValue has run inside Field, following the
            // same ordering rule as the service tag record.
            var platformNameRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformNodeName?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformNodeName?.Id ?? default(int),
                        MetadataRefId = platformNodeName?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataPlatformName,
                        Value = await newPlatformName.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newPlatformName.ValueHasChanged
            };
            // Adds the platform name record only when its flag is set.
            if (platformNameRecord.ValueHasChanged) { result.Add(platformNameRecord); }
            #endregion

            #region Line of business
            // Finds the stored line-of-business field, ignoring case; no match gives record Id 0,
            // which later leads to an insert.
            var lineOfBusiness = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataLineOfBusiness, System.StringComparison.OrdinalIgnoreCase));
			var newLineOfBusiness = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.LineOfBusiness(lineOfBusiness?.Value, Logger);

            var lineOfBusinessRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = lineOfBusiness?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = lineOfBusiness?.Id ?? default(int),
                        MetadataRefId = lineOfBusiness?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataLineOfBusiness,
                        Value = await newLineOfBusiness.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newLineOfBusiness.ValueHasChanged
            };
            // Adds the line-of-business record only when its flag is set.
            if (lineOfBusinessRecord.ValueHasChanged) { result.Add(lineOfBusinessRecord); }
            #endregion

            #region OS Name
            // Finds the stored OS name field, ignoring case; no match gives record Id 0.
            var platformOsName = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataOsName, System.StringComparison.OrdinalIgnoreCase));
			var newOsName = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.OsName(platformOsName?.Value, Logger);
            var osNameRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformOsName?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformOsName?.Id ?? default(int),
                        MetadataRefId = platformOsName?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataOsName,
                        Value = await newOsName.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newOsName.ValueHasChanged
            };
            // Adds the OS name record only when its flag is set.
            if (osNameRecord.ValueHasChanged) { result.Add(osNameRecord); }
            #endregion

            #region Language Culture
            // Finds the stored language culture field, ignoring case; no match gives record Id 0.
            var platformLanguageCulture = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataLanguageCulture, System.StringComparison.OrdinalIgnoreCase));
			var newLanguageCulture = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.LanguageCulture(platformLanguageCulture?.Value, Logger);

            var languageCultureRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformLanguageCulture?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformLanguageCulture?.Id ?? default(int),
                        MetadataRefId = platformLanguageCulture?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataLanguageCulture,
                        Value = await newLanguageCulture.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newLanguageCulture.ValueHasChanged
            };
            // Adds the language culture record only when its flag is set.
            if (languageCultureRecord.ValueHasChanged) { result.Add(languageCultureRecord); }
            #endregion

            #region Platform OOBE Date
            // Finds the stored first-setup date field, ignoring case; its previous value is passed
            // on as stored.
            var platformOobeDate = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataOobeDate, System.StringComparison.OrdinalIgnoreCase));
			var newOobeDate = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.OobeDate(platformOobeDate?.Value, Logger);

            var oobeDateRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformOobeDate?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        // This field is typed DateTime rather than String, one of the two
                        // non-string types in this method.
                        Id = platformOobeDate?.Id ?? default(int),
                        MetadataRefId = platformOobeDate?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataOobeDate,
                        Value = await newOobeDate.GetValue(),
                        DataType = DataType.DateTime,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newOobeDate.ValueHasChanged
            };
            // Adds the date record only when its flag is set.
            if (oobeDateRecord.ValueHasChanged) { result.Add(oobeDateRecord); }
            #endregion

            #region Platform Display Resolutions
            // Finds the stored display resolution field, ignoring case; no match gives record Id
            // 0.
            var platformDisplayResolution = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataDisplayResolution, System.StringComparison.OrdinalIgnoreCase));
			var newDisplayResolution = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.DisplayResolution(platformDisplayResolution?.Value, Logger);

            var displayResolutionRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformDisplayResolution?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformDisplayResolution?.Id ?? default(int),
                        MetadataRefId = platformDisplayResolution?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataDisplayResolution,
                        Value = await newDisplayResolution.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newDisplayResolution.ValueHasChanged
            };
            // Adds the display resolution record only when its flag is set.
            if (displayResolutionRecord.ValueHasChanged) { result.Add(displayResolutionRecord); }
            #endregion            

            #region Platform GEO ID
            // Finds the stored GEO ID field, ignoring case; no match gives record Id 0.
            var platformGeoId = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataGeoId, System.StringComparison.OrdinalIgnoreCase));
			var newGeoID = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.GeoId(platformGeoId?.Value, Logger);

            var geoIdRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformGeoId?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        // This field is typed Int, the only integer-typed field produced here.
                        Id = platformGeoId?.Id ?? default(int),
                        MetadataRefId = platformGeoId?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataGeoId,
                        Value = await newGeoID.GetValue(),
                        DataType = DataType.Int,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newGeoID.ValueHasChanged
            };
            // Adds the GEO ID record only when its flag is set.
            if (geoIdRecord.ValueHasChanged) { result.Add(geoIdRecord); }
            #endregion

            #region Client Version
            var platformClientVersion = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataClientVersion, System.StringComparison.OrdinalIgnoreCase));
			// Unlike the other readers, ClientVersion also receives the repository alongside the
			// stored value and logger.
			var newClientVersion = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.ClientVersion(platformClientVersion?.Value, Repository, Logger);

            var clientVersionRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformClientVersion?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        // CreateDate is taken separately for each field, so fields gathered in one
                        // run can carry slightly different timestamps.
                        Id = platformClientVersion?.Id ?? default(int),
                        MetadataRefId = platformClientVersion?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataClientVersion,
                        Value = await newClientVersion.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newClientVersion.ValueHasChanged
            };
            // Adds the client version record only when its flag is set.
            if (clientVersionRecord.ValueHasChanged) { result.Add(clientVersionRecord); }
            #endregion

            #region OS Version
            // Finds the stored OS version field, ignoring case; no match gives record Id 0.
            var platformOsVersion = data.FirstOrDefault(x => x.Name.Equals(global::Torritix.D3.Core.Constants.Metadata.MetadataOsVersion, System.StringComparison.OrdinalIgnoreCase));
			var newOsVersion = new global::Torritix.D3.WinSvc.MetadataManager.Metadata.OsVersion(platformOsVersion?.Value, Logger);

            var osVersionRecord = new global::Torritix.D3.Core.Models.Metadata
            {
                Id = platformOsVersion?.MetadataRefId ?? default(int),
                Scope = MetadataScope.InstanceScope,
                Field = new List<NeonField>
                {
                    new NeonField
                    {
                        Id = platformOsVersion?.Id ?? default(int),
                        MetadataRefId = platformOsVersion?.MetadataRefId ?? default(int),
                        Name = global::Torritix.D3.Core.Constants.Metadata.MetadataOsVersion,
                        Value = await newOsVersion.GetValue(),
                        DataType = DataType.String,
                        CreateDate = System.DateTime.UtcNow
                    }
                },
                ValueHasChanged = newOsVersion.ValueHasChanged
            };
            // Adds the OS version record only when its flag is set.
            if (osVersionRecord.ValueHasChanged) { result.Add(osVersionRecord); }
            #endregion

            // The list holds at most one record per metadata name handled above.
            return result;
		}

        /// <summary>
        /// Saves records one at a time in list order. If an insert or update throws, the exception
        /// leaves the loop and the remaining records are not saved.
        /// </summary>
        public override async Task SaveMetadata(List<global::Torritix.D3.Core.Models.Metadata> data)
        {
            // A null list returns without touching the repository; an empty list also does nothing
            // because the loop has no items.
            if (data == null)
            { return; }
            foreach (var item in data)
            {
                // An Id of 0 comes from a name with no stored field. For example, no stored OS
                // name gives Id 0 and is inserted, while a stored field with MetadataRefId 7 gives
                // Id 7 and takes the update path.
                if (item.Id <= 0)
                {
                    // New records are inserted whole, including their single NeonField.
                    await Repository.InsertAsync(item).ConfigureAwait(false);
                }
                else
                {
                    // Existing records are updated through the shared helper, which receives the
                    // same repository instance.
                    await EntityUpdateHelper.UpdateMetadataEntityAsync(Repository, item).ConfigureAwait(false);
                }
			}
        }
    }
}
