/*
 * Produces the primary display's resolution as a "width x height" string for the metadata base
 * class's GetNewValue hook. It first reads per-device settings from a display key under
 * HKEY_LOCAL_MACHINE, taking the first settings entry positioned at horizontal offset zero. If
 * that yields nothing, it measures the primary screen through Windows Forms and rescales it by the
 * ratio of two GDI device capabilities, the call for which is declared in SafeNativeMethods.
 * Failures in either stage are logged under the same error code and not thrown, so an empty string
 * is returned when both stages fail.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.MetadataManager.Metadata
{
    /// <summary>
    /// A class for querying and setting the DisplayResolution metadata value
    /// </summary>
    public class DisplayResolution : MetadataBase
    {
        /// <summary>
        /// Index values passed to GetDeviceCaps; the two heights are compared to derive the scaling
        /// factor used in the fallback.
        /// </summary>
        public enum DeviceCap
        {
            /// <summary>
            /// The actual height, in scan lines, of the display.
            /// </summary>
            Vertres = 10,

            /// <summary>
            /// The height, in pixels, of the desktop
            /// </summary>
            Desktopvertres = 117
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="existingValue">Initial value of the metadata property</param>
        /// <param name="logger">instance of a Win32Logging object</param>
        public DisplayResolution(string existingValue, IWin32Logging logger)
            : base(existingValue, true, logger)
        {

        }

        /// <summary>
        /// Gets the display resolution from the registry, falling back to the primary screen bounds
        /// </summary>
        /// <returns>Display resolution as a string</returns>
        protected override Task<string> GetNewValue()
        {
            // Stays empty until one stage succeeds; the screen-based fallback only runs while it
            // is still empty.
            var DisplayResolution = string.Empty;

            try
            {
                using (var DisplaySettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Registry.DispRegistry))
                {
                    if (DisplaySettings != null)
                    {
                        foreach (string Subkey1 in DisplaySettings.GetSubKeyNames())
                        {
                            using (var DeviceNameKey = DisplaySettings.OpenSubKey(Subkey1))
                            {
                                if (DeviceNameKey != null)
                                {
                                    foreach (String Subkey2 in DeviceNameKey.GetSubKeyNames())
                                    {
                                        using (var CurrentSettings = DeviceNameKey.OpenSubKey(Subkey2))
                                        {
                                            // Only a settings entry whose Attach.RelativeX is zero
                                            // is taken. If that value or a resolution value is
                                            // missing, the int cast throws, the first catch logs
                                            // it, and the screen fallback runs.
                                            if (CurrentSettings != null && (int)CurrentSettings.GetValue("Attach.RelativeX") == 0)
                                            {
                                                int WidthRes = (int)CurrentSettings.GetValue("DefaultSettings.XResolution");
                                                int HeightRes = (int)CurrentSettings.GetValue("DefaultSettings.YResolution");

                                                DisplayResolution = string.Format("{0} x {1}", WidthRes, HeightRes);
                                                break;
                                            }
                                        }
                                    }

                                    // Leaves the outer loop after the first device key that opens,
                                    // whether or not a match was found in it, so later device keys
                                    // are never examined.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Logged rather than rethrown so the screen-based fallback below still gets a
                // chance to produce a value.
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.MetaDataError,
                    ErrCode = "MTDT-150",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error retrieving DisplayResolution",
                    ExceptionList = Ex.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            try
            {
                if (string.IsNullOrEmpty(DisplayResolution))
                {
                    Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
                    IntPtr desktop = graphics.GetHdc();

                    int PhysicalScreenHeight = SafeNativeMethods.GetDeviceCaps(desktop, (int)DeviceCap.Desktopvertres);
                    int LogicalScreenHeight = SafeNativeMethods.GetDeviceCaps(desktop, (int)DeviceCap.Vertres);

                    // Example: a desktop height of 1080 and a scan-line height of 720 give 1.5, so
                    // primary bounds of 1280 x 720 become "1920 x 1080".
                    float ScreenScalingFactor = (float)PhysicalScreenHeight / (float)LogicalScreenHeight;

                    Rectangle ScreenBounds = Screen.PrimaryScreen.Bounds;

                    DisplayResolution = string.Format("{0} x {1}", Math.Round(ScreenBounds.Width * ScreenScalingFactor),
                        Math.Round(ScreenBounds.Height * ScreenScalingFactor));

                    graphics.Dispose();
                }
            }
            catch (Exception Ex)
            {
                Logger?.Error(new LogMessage
                {
                    CmpName = LocalSettings.MetaDataError,
                    ErrCode = "MTDT-150",
                    ErrId = Guid.NewGuid().ToString(),
                    Message = "Error retrieving DisplayResolution",
                    ExceptionList = Ex.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            // Wrapped in an already completed task because all the work above runs synchronously.
            return Task.FromResult(DisplayResolution);
        }
    }
}

namespace Torritix.D3.WinSvc.MetadataManager
{
    /// <summary>
    /// Native Win32 methods used by this project
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// Win32 GDI call returning the requested capability of the given device context.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
    }
}
