/*
 * Static helpers for the telemetry tasks. They read the OOBE completion time and the first service
 * start time from the registry, and create contract clients through a command router. A subkey
 * under HKLM Software is opened once, when the class initializes, and both time readers share it.
 * Either reader returns DateTime.MinValue when nothing is found or an exception is caught, and
 * callers treat that as no value.
 */
using System;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Enterprise.Client.Framework.Client;
using Torritix.Enterprise.Client.Framework.Contract;
using Torritix.Enterprise.Client.Framework.Link;
using Microsoft.Win32;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin.Utilities
{
    public static class TelemetryUtility
    {
        public const string OOBE_COMPLETED_TIME_KEY = "OobeUTCTime";
        public const string FirstServiceStartUTCTime = "FirstServiceStartUTCTime";
        /// <summary>
        /// Opened writable during static initialization. It is null if any key in the chain is
        /// missing, and it is passed to RegistryHelper as is.
        /// </summary>
        private static readonly RegistryKey _TorritixOptimizerRegistryKey = Registry.LocalMachine
            .OpenSubKey(@"Software", true)?.OpenSubKey(@"Torritix", true)?.OpenSubKey(@"TorritixOptimizer", true);

        private static readonly string _CommandRouterId = "CF9CC346-43AC-4CFF-82F6-4FA4254B49B6";
        private static readonly string _ClientInfoName = "Torritix.Digital.Delivery";

        public static DateTime GetOobeTimeForTelemetry(ILog log)
        {
            var oobeTimeStamp = DateTime.MinValue;
            try
            {
                // The first source is the binary EndTimeStamp value under the OOBE Stats key. At
                // least 16 bytes are required because the last read is at offset 14.
                if ((Registry.LocalMachine.OpenSubKey("Software", true)?
                        .OpenSubKey("Microsoft", true)?
                        .OpenSubKey("Windows", true)?
                        .OpenSubKey("CurrentVersion", true)?
                        .OpenSubKey("OOBE", true)?
                        .OpenSubKey("Stats", true)?.GetValue("EndTimeStamp", null) is byte[] k) && k.Length >= 16)
                {
                    // Seven 16-bit fields fill the DateTime constructor's year, month, day, hour,
                    // minute, second and millisecond in that order, and the field at offset 4 is
                    // skipped. Out-of-range values make the constructor throw, which the catch
                    // logs.
                    oobeTimeStamp = new DateTime(BitConverter.ToInt16(k, 0), BitConverter.ToInt16(k, 2),
                        BitConverter.ToInt16(k, 6),
                        BitConverter.ToInt16(k, 8), BitConverter.ToInt16(k, 10), BitConverter.ToInt16(k, 12),
                        BitConverter.ToInt16(k, 14),
                        DateTimeKind.Utc);
                }

                // If not get any, try the stored OOBE completion time
                if (oobeTimeStamp == DateTime.MinValue)
                {
                    // Fallback: the stored long is decoded with DateTime.FromBinary, and only
                    // positive values are used.
                    var oobeUtcTime =
                        RegistryHelper.GetRegKeyLong(_TorritixOptimizerRegistryKey, OOBE_COMPLETED_TIME_KEY);

                    if (oobeUtcTime > 0)
                    {
                        oobeTimeStamp = DateTime.FromBinary(oobeUtcTime);
                    }
                }
            }
            catch (Exception e)
            {
                log?.Error(e, $"{nameof(TelemetryUtility)} - {nameof(GetOobeTimeForTelemetry)} {nameof(GetOobeTimeForTelemetry)} failed");
            }

            return oobeTimeStamp;
        }

        public static DateTime GetFirstServiceStartUTCTime(ILog log)
        {
            var firstServiceStartTime = DateTime.MinValue;

            try
            {
                // Unlike the OOBE reader, there is no positive check here, so a stored 0 decodes
                // to DateTime.MinValue through FromBinary.
                firstServiceStartTime =
                    DateTime.FromBinary(RegistryHelper.GetRegKeyLong(_TorritixOptimizerRegistryKey,
                        FirstServiceStartUTCTime));
            }
            catch (Exception e)
            {
                log?.Error(e, $"{nameof(TelemetryUtility)} - {nameof(GetFirstServiceStartUTCTime)} {nameof(GetFirstServiceStartUTCTime)} failed");
            }

            return firstServiceStartTime;
        }

        public static T GetInstance<T>() where T : IContract
        {
            // Every call builds a new router client with AutoActivate.False. The client identifies
            // itself by a fixed name and the executing assembly's version.
            return new CommandRouterClient(CommandRouterId.FromGuid(new Guid(_CommandRouterId)), AutoActivate.False)
                .Create<T>(new ClientInfo(_ClientInfoName, Assembly.GetExecutingAssembly().GetName().Version));
        }
    }
}
