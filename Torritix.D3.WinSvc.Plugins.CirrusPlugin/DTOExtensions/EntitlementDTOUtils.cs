/*
 * Validates an EntitlementDTO and finds an entitlement by package ID. Validate logs an ENTDTO
 * error from 350 to 353 and rejects an entitlement that lacks a positive ID or PackageID, one of
 * the three accepted types, or a name. After those checks pass, it rewrites null optional strings
 * to empty, including each attribute's Name and Value. FindEntitlementByPackageId is the lookup
 * DigitalDownloadExtension.Validate uses to tie a download to an entitlement.
 */
using Torritix.CDA.Entitlement.Contracts.Models;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.DTOExtensions
{
    public class EntitlementDTOUtils
    {
        private static readonly IWin32Logging _logger = new Win32Logging();
        public static bool Validate(EntitlementDTO obj)
        {
            // Display name for log messages only; null and empty both show as "[null]", since the
            // Name check itself comes later.
            string name = !string.IsNullOrEmpty(obj.Name)? obj.Name: "[null]";

            if (obj.ID <= 0)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.EntitlementDTOUtilsError,
                    ErrCode = "ENTDTO-350",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Entitlement named '" + name + "' doesn't have valid ID",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                return false;
            }

            if (obj.PackageID <=0)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.EntitlementDTOUtilsError,
                    ErrCode = "ENTDTO-351",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"Entitlement ID {obj.ID} ('{name}') doesn't have valid PackageID ('{obj.PackageID}')",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                return false;
            }

            // Type is compared after ToLower, so "Software" or "LICENSEKEY" pass, while null,
            // empty or any other word such as "game" is rejected.
            if (string.IsNullOrEmpty(obj.Type) || (!obj.Type.ToLower().Equals("wallpaper") && !obj.Type.ToLower().Equals("software") && !obj.Type.ToLower().Equals("licensekey")))
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.EntitlementDTOUtilsError,
                    ErrCode = "ENTDTO-352",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"Entitlement ID {obj.ID} ('{name}') doesn't have valid Type ('{obj.Type}')",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                return false;
            }

            if (string.IsNullOrEmpty(obj.Name))
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.EntitlementDTOUtilsError,
                    ErrCode = "ENTDTO-353",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"Entitlement ID {obj.ID} doesn't have valid Name",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });

                return false;
            }

            // Past this point the entitlement is accepted; the remaining steps only replace nulls
            // with empty strings on the object itself.
            if (obj.OwnerType == null)
            {
                obj.OwnerType = string.Empty;
            }

            if (obj.Owner == null)
            {
                obj.Owner = string.Empty;
            }

            if (obj.Key == null)
            {
                obj.Key = string.Empty;
            }

            // A null Attributes collection is left null; only the entries of an existing
            // collection are changed.
            if (obj.Attributes != null)
            {
                foreach (var attribute in obj.Attributes)
                {
                    if (attribute.Name == null)
                    {
                        attribute.Name = string.Empty;
                    }

                    if (attribute.Value == null)
                    {
                        attribute.Value = string.Empty;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Linear scan returning the first entitlement whose PackageID equals id, so with
        /// duplicates the later ones are never returned; null means no match. The list must not be
        /// null, because foreach over null throws, which is why DigitalDownloadExtension checks it
        /// first.
        /// </summary>
        public static EntitlementDTO FindEntitlementByPackageId(List<EntitlementDTO> entitlements, long id)
        {
            foreach (var ent in entitlements)
            {
                if (ent.PackageID == id)
                {
                    return ent;
                }
            }

            return null;
        }

    }
}
