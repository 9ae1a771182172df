/*
 * Checks a DigitalDownload before it is used, and supplies the instruction lookup those checks
 * rely on. Validate runs its checks in a fixed order and returns false at the first hard failure,
 * logging one error with a DDEXT code from 330 to 337. It also rewrites null optional fields on
 * the object to empty values, so the download stays changed even when a later check rejects it.
 * For Application downloads it calls GetInstructionValue to require the two mandatory install
 * instructions.
 */
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.CDA.Entitlement.Contracts.Models;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.DTOExtensions
{
    public static class DigitalDownloadExtension
    {
        /// <summary>
        /// One logger shared by every call of both methods in this static class.
        /// </summary>
        private static readonly IWin32Logging _logger = new Win32Logging();

        /// <summary>
        /// Returns true only when no rejecting check fires. A null entitlementsList skips the
        /// entitlement match, but dd itself must not be null because its properties are read first.
        /// </summary>
        public static bool Validate(DigitalDownload dd, List<EntitlementDTO> entitlementsList)
        {
            // IDs of zero or below count as invalid; for example a DigitalDownloadID of 0 logs
            // DDEXT-330 and returns false before any other check runs.
            if (dd.DigitalDownloadID <= 0)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-330",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have valid Download ID",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            if (dd.PackageID <= 0)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-331",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have valid Package ID",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            // The package must be claimed by some entitlement. FindEntitlementByPackageId returns
            // the first entitlement with the same PackageID, or null when none matches.
            if (entitlementsList != null && EntitlementDTOUtils.FindEntitlementByPackageId(entitlementsList, dd.PackageID) == null)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-332",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't match any entitlement",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            // A null description is set to empty instead of failing validation; the earlier checks
            // have already logged whatever value it had.
            if (dd.TorritixDescription == null)
            {
                dd.TorritixDescription = string.Empty;
            }

            // Null and empty Hash are both rejected.
            if (string.IsNullOrEmpty(dd.Hash))
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-333",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have valid Hash",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            // Like the description, a null IconURL is filled in rather than rejected.
            if (dd.IconURL == null)
            {
                dd.IconURL = string.Empty;
            }

            // A negative Size is only logged; no return follows, so validation continues and may
            // still succeed.
            if (dd.Size < 0)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-334",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} has a NEGATIVE size!",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }

            // Null is checked on its own so the All call below never runs on a null list.
            if (dd.DownloadLocations == null)
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-335",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have  any Download Locations",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            // all are dead urls
            if (dd.DownloadLocations.All(string.IsNullOrEmpty))
            {
                _logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.DigitalDownloadExtensionError,
                    ErrCode = "DDEXT-336",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have valid urls in DownloadLocations",
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                return false;
            }

            // An empty list replaces null so GetInstructionValue and callers can enumerate it.
            if (dd.InstallInstructions == null)
            {
                dd.InstallInstructions = new List<DDInstallInstruction>();
            }

            // application specific checks
            if (dd.Category == DownloadCategory.Application)
            {
                // The flag is true when something is missing. For example, a missing
                // SilentParameters alone gives summaryMissing "SilentParameters " and rejection.
                bool instructionMissing = false;
                string summaryMissing = string.Empty;

                // Every listed instruction is checked, so the log names all that are missing, not
                // just the first.
                var instructionList = new List<InstructType>()
                {
                    InstructType.SilentParameters,
                    InstructType.InstallPackageCommand
                };

                foreach (var instruction in instructionList)
                {
                    if (string.IsNullOrEmpty(dd.GetInstructionValue(instruction)))
                    {
                        // Names accumulate with a trailing space; with both missing the summary is
                        // "SilentParameters InstallPackageCommand ".
                        summaryMissing += instruction + " ";
                        instructionMissing = true;
                    }
                }

                if (instructionMissing)
                {
                    _logger.Error(new LogMessage
                    {
                        CmpName = LocalSettings.DigitalDownloadExtensionError,
                        ErrCode = "DDEXT-337",
                        ErrId = Guid.NewGuid().ToString(),
                        Message = $"\tDID:{dd.DigitalDownloadID}-PID:{dd.PackageID}, {dd.TorritixDescription} doesn't have valid following mandatory instructions: {summaryMissing}",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the value of the first instruction whose InstructionType matches, which may
        /// itself be null. It returns an empty string when the list is null or nothing matches, and
        /// callers use string.IsNullOrEmpty to treat all these cases alike.
        /// </summary>
        public static string GetInstructionValue(this DigitalDownload obj, InstructType type)
        {
            if (obj.InstallInstructions != null)
            {
                foreach (var ii in obj.InstallInstructions.Where(instr => instr.InstructionType == type))
                {
                    return ii.InstructionValue;
                }
            }

            return string.Empty;
        }
    }
}
