/*
 * Reads hardware identity strings from the WMI classes Win32_Baseboard,
 * Win32_ComputerSystemProduct, Win32_BIOS and Win32_SystemEnclosure. Each getter runs one WMI
 * query and keeps the first non-blank trimmed value. Failures are logged through the shared logger
 * rather than thrown, so callers get an empty or partial string instead of an exception.
 * GetServiceTag chains four sources in a fixed order and stops replacing the value once
 * ValidateServiceTag accepts it. If no source yields an accepted value, it falls back to a fixed
 * seven-letter string. ValidateServiceTag is the single rule that decides whether a candidate is
 * kept.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.Core.Helpers
{
  public static class DeviceInfoHelper
  {
    /// <summary>
    /// Shared by every method in this class for error reporting; each call site tags its message
    /// with its own ErrCode and a fresh Guid as ErrId, so separate failures can be told apart in
    /// the log.
    /// </summary>
    private static readonly IWin32Logging _logger = new Win32Logging();

    /// <summary>
    /// Upper bound on service tag length used by ValidateServiceTag; it is static and not readonly,
    /// so assigning it changes validation for every later call in the process.
    /// </summary>
    private static int serviceTagLength = 7;

    /// <summary>
    /// Returns the baseboard product string. The loop stops at the first instance with a non-blank
    /// value; if every instance is blank, the trimmed empty value is returned. A null property
    /// makes Trim throw, which the catch logs, and str keeps whatever it held before.
    /// </summary>
    public static string GetProduct()
    {
      string str = "";
      try
      {
        ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT product FROM Win32_Baseboard");
        foreach (ManagementObject managementObject in managementObjectSearcher.Get())
        {
          str = ((string) managementObject["product"]).Trim();
          managementObject.Dispose();
          if (str != string.Empty)
            break;
        }

        managementObjectSearcher.Dispose();
      }
      catch (Exception ex)
      {
        _logger.Error(new LogMessage
        {
          CmpName = Constants.LocalSettings.DeviceInfoHelperError,
          ErrCode = "DEVHLP-278",
          ErrId = Guid.NewGuid().ToString(),
          ExceptionList = ex.GetInnerExceptionMessages().ToList(),
          Message = "Error getting service tag from Win32_Baseboard.",
          MethodBase = MethodInfo.GetCurrentMethod()
        });
      }

      return str;
    }

    /// <summary>
    /// Uses the same first-non-blank loop as GetProduct, then replaces every slash with a dot
    /// before returning, so "AB/123/C" becomes "AB.123.C". An empty or failed read still returns an
    /// empty string.
    /// </summary>
    public static string GetBaseBoardSerialNumber()
    {
      string str = "";
      try
      {
        ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT serialnumber FROM Win32_Baseboard");
        foreach (ManagementObject managementObject in managementObjectSearcher.Get())
        {
          str = ((string) managementObject["serialnumber"]).Trim();
          managementObject.Dispose();
          if (str != string.Empty)
            break;
        }

        managementObjectSearcher.Dispose();
      }
      catch (Exception ex)
      {
        _logger.Error(new LogMessage
        {
          CmpName = Constants.LocalSettings.DeviceInfoHelperError,
          ErrCode = "DEVHLP-275",
          ErrId = Guid.NewGuid().ToString(),
          ExceptionList = ex.GetInnerExceptionMessages().ToList(),
          Message = "Error getting service tag from Win32_Baseboard.",
          MethodBase = MethodInfo.GetCurrentMethod()
        });
      }

      return str.Replace("/", ".");
    }

    /// <summary>
    /// Reads the product name from Win32_ComputerSystemProduct with the same loop; on an error it
    /// returns whatever was read before the failure, usually an empty string.
    /// </summary>
    public static string GetName()
    {
      string str = "";
      try
      {
        ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT name FROM Win32_ComputerSystemProduct");
        foreach (ManagementObject managementObject in managementObjectSearcher.Get())
        {
          str = ((string) managementObject["name"]).Trim();
          managementObject.Dispose();
          if (str != string.Empty)
            break;
        }

        managementObjectSearcher.Dispose();
      }
      catch (Exception ex)
      {
        _logger.Error(new LogMessage
        {
          CmpName = Constants.LocalSettings.DeviceInfoHelperError,
          ErrCode = "DEVHLP-276",
          ErrId = Guid.NewGuid().ToString(),
          ExceptionList = ex.GetInnerExceptionMessages().ToList(),
          Message = "Error getting service tag from Win32_ComputerSystemProduct.",
          MethodBase = MethodInfo.GetCurrentMethod()
        });
      }

      return str;
    }

    /// <summary>
    /// Reads the vendor from Win32_ComputerSystemProduct with the same loop and error handling as
    /// GetName.
    /// </summary>
    public static string GetVendor()
    {
      string str = "";
      try
      {
        ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT vendor FROM Win32_ComputerSystemProduct");
        foreach (ManagementObject managementObject in managementObjectSearcher.Get())
        {
          str = ((string) managementObject["vendor"]).Trim();
          managementObject.Dispose();
          if (str != string.Empty)
            break;
        }

        managementObjectSearcher.Dispose();
      }
      catch (Exception ex)
      {
        _logger.Error(new LogMessage
        {
          CmpName = Constants.LocalSettings.DeviceInfoHelperError,
          ErrCode = "DEVHLP-277",
          ErrId = Guid.NewGuid().ToString(),
          ExceptionList = ex.GetInnerExceptionMessages().ToList(),
          Message = "Error getting service tag from Win32_ComputerSystemProduct.",
          MethodBase = MethodInfo.GetCurrentMethod()
        });
      }

      return str;
    }

    /// <summary>
    /// Tries the sources in order: IdentifyingNumber, the BIOS serial, the enclosure serial, then a
    /// segment of the baseboard serial. Each stage has its own try/catch, so a failing query only
    /// skips that source and the next stage still runs with the value held so far.
    /// </summary>
    public static string GetServiceTag()
    {
      string serviceTag = string.Empty;
      try
      {
        try
        {
          ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
          foreach (ManagementObject managementObject in managementObjectSearcher.Get())
          {
            serviceTag = ((string) managementObject["IdentifyingNumber"]).Trim();
            managementObject.Dispose();
            if (serviceTag != string.Empty)
              break;
          }

          managementObjectSearcher.Dispose();
        }
        catch (Exception ex)
        {
          _logger.Error(new LogMessage
          {
            CmpName = Constants.LocalSettings.DeviceInfoHelperError,
            ErrCode = "DEVHLP-270",
            ErrId = Guid.NewGuid().ToString(),
            ExceptionList = ex.GetInnerExceptionMessages().ToList(),
            Message = "Error getting service tag from Win32_ComputerSystemProduct.",
            MethodBase = MethodInfo.GetCurrentMethod()
          });
        }

        try
        {
          // The BIOS is queried only when the first source gave nothing acceptable; a value that
          // already validates passes untouched through this stage and the later ones.
          if (!ValidateServiceTag(serviceTag))
          {
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
              serviceTag = ((string) managementObject["SerialNumber"]).Trim();
              managementObject.Dispose();
              if (serviceTag != string.Empty)
                break;
            }

            managementObjectSearcher.Dispose();
          }
        }
        catch (Exception ex)
        {
          _logger.Error(new LogMessage
          {
            CmpName = Constants.LocalSettings.DeviceInfoHelperError,
            ErrCode = "DEVHLP-271",
            ErrId = Guid.NewGuid().ToString(),
            ExceptionList = ex.GetInnerExceptionMessages().ToList(),
            Message = "Error getting service tag from Win32_ComputerSystemProduct.",
            MethodBase = MethodInfo.GetCurrentMethod()
          });
        }

        try
        {
          // Reached with either the BIOS value or the earlier one; a blank, over-long or
          // non-alphanumeric value is overwritten by the enclosure serial.
          if (!ValidateServiceTag(serviceTag))
          {
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_SystemEnclosure");
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
              serviceTag = ((string) managementObject["SerialNumber"]).Trim();
              managementObject.Dispose();
              if (serviceTag != string.Empty)
                break;
            }

            managementObjectSearcher.Dispose();
          }
        }
        catch (Exception ex)
        {
          _logger.Error(new LogMessage
          {
            CmpName = Constants.LocalSettings.DeviceInfoHelperError,
            ErrCode = "DEVHLP-272",
            ErrId = Guid.NewGuid().ToString(),
            ExceptionList = ex.GetInnerExceptionMessages().ToList(),
            Message = "Error getting service tag from Win32_SystemEnclosure.",
            MethodBase = MethodInfo.GetCurrentMethod()
          });
        }

        try
        {
          if (!ValidateServiceTag(serviceTag))
          {
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_Baseboard");
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
              serviceTag = ((string) managementObject["SerialNumber"]).Trim();
              managementObject.Dispose();
              if (!(serviceTag != string.Empty))
                continue;
              // Keeps only the second separator-delimited segment, so "ABC/1234567/XY" yields
              // "1234567". A serial without '/', '.' or ',' makes index 1 out of range; the catch
              // below logs it, and serviceTag keeps the whole trimmed serial, which is then
              // validated.
              serviceTag = serviceTag.Split('/', '.', ',')[1];
              break;
            }

            managementObjectSearcher.Dispose();
          }
        }
        catch (Exception ex)
        {
          _logger.Error(new LogMessage
          {
            CmpName = Constants.LocalSettings.DeviceInfoHelperError,
            ErrCode = "DEVHLP-273",
            ErrId = Guid.NewGuid().ToString(),
            ExceptionList = ex.GetInnerExceptionMessages().ToList(),
            Message = "Error getting service tag from Win32_Baseboard.",
            MethodBase = MethodInfo.GetCurrentMethod()
          });
        }

        // When all four sources fail validation, this logs without an exception list and
        // substitutes the fixed seven-character value, which itself passes ValidateServiceTag.
        if (!ValidateServiceTag(serviceTag))
        {
          _logger.Error(new LogMessage
          {
            CmpName = Constants.LocalSettings.DeviceInfoHelperError,
            ErrCode = "DEVHLP-274",
            ErrId = Guid.NewGuid().ToString(),
            Message = "Error getting service tag from Win32_Baseboard.",
            MethodBase = MethodInfo.GetCurrentMethod()
          });
          serviceTag = "AAAAAAA";
        }
      }
      catch (Exception ex)
      {
        // Reached only if code outside the per-stage handlers throws, such as a logging call; the
        // error is also sent to Serilog, and serviceTag is returned as it stood.
        _logger.Error(new LogMessage
        {
          CmpName = Constants.LocalSettings.DeviceInfoHelperError,
          ErrCode = "DEVHLP-275",
          ErrId = Guid.NewGuid().ToString(),
          ExceptionList = ex.GetInnerExceptionMessages().ToList(),
          Message = "Error getting service tag.",
          MethodBase = MethodInfo.GetCurrentMethod()
        });
        Serilog.Log.Error(ex, "Error getting service tag.");
      }

      return serviceTag;
    }

    /// <summary>
    /// Accepts a tag only if it is non-blank, at most serviceTagLength characters long and made
    /// solely of ASCII letters and digits. For example, "5CG1234" passes, "5CG12345" fails on
    /// length and "AB-12" fails on the hyphen.
    /// </summary>
    public static bool ValidateServiceTag(string serviceTag)
    {
      if (string.IsNullOrWhiteSpace(serviceTag))
        return false;

      try
      {
        Regex regex = new Regex("^[a-zA-Z0-9]*$");
        // The regex uses * and so matches an empty string; rejecting blank input relies on the
        // whitespace checks rather than on the pattern.
        if (serviceTag == null || string.IsNullOrWhiteSpace(serviceTag) || (serviceTag.Length > serviceTagLength || !regex.IsMatch(serviceTag)))
          return false;

        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }
}
