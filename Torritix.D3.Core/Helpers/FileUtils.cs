/*
 * Manages a directory's access rules and a per-culture text file. CreateSecureDirectory makes sure
 * a folder exists and replaces its inherited permissions with explicit grants.
 * CreateTranslatedTextFile writes the resource strings for the current UI culture to
 * TextTranslations.xml under the application base path. GetUiLauncherText reads single entries
 * back from that file by element name, so the file must be written before lookups return anything.
 * All three methods swallow exceptions.
 */
using System;
using System.Security.AccessControl;
using System.Xml;
using Torritix.D3.Core.Extensions;

namespace Torritix.D3.Core.Helpers
{
  public class FileUtils
  {
    /// <summary>
    /// Grants Users read-and-execute, and grants System and Administrators full control, each
    /// inherited by files and subfolders. Each SetAccessControl call writes the rules accumulated
    /// so far. Only after all three grants are written is the ACL reloaded and protected with
    /// preserveInheritance false, which drops rules inherited from the parent so only the explicit
    /// ones remain; protecting first could leave the folder without the intended access. Any
    /// failure stops the sequence silently, possibly after some rules were already applied.
    /// </summary>
    public static void CreateSecureDirectory(string path)
    {
      try
      {
        if (path.isSafeExists())
          new System.IO.DirectoryInfo(path);
        else
          path.SafeCreateDirectory();

        System.Security.Principal.WindowsIdentity.GetCurrent();
        System.Security.Principal.IdentityReference usersAccount = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(System.Security.Principal.NTAccount));
        DirectorySecurity directorySecurity = System.IO.Directory.GetAccessControl(path);
        directorySecurity.AddAccessRule(new FileSystemAccessRule(usersAccount, FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        System.IO.Directory.SetAccessControl(path, directorySecurity);
        System.Security.Principal.IdentityReference systemAccount = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null).Translate(typeof(System.Security.Principal.NTAccount));
        directorySecurity.AddAccessRule(new FileSystemAccessRule(systemAccount, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        System.IO.Directory.SetAccessControl(path, directorySecurity);
        System.Security.Principal.IdentityReference administratorsAccount = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(System.Security.Principal.NTAccount));
        directorySecurity.AddAccessRule(new FileSystemAccessRule(administratorsAccount, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        System.IO.Directory.SetAccessControl(path, directorySecurity);
        DirectorySecurity reloadedSecurity = System.IO.Directory.GetAccessControl(path);
        reloadedSecurity.SetAccessRuleProtection(true, false);
        System.IO.Directory.SetAccessControl(path, reloadedSecurity);
      }
      catch (Exception)
      {
      }
    }

    public static void CreateTranslatedTextFile()
    {
      XmlTextWriter xmlTextWriter = null;
      try
      {
        // The lookup culture starts as the current UI culture and is replaced by the value read
        // inside the delegate given to ImpersonationHelper.RunImpersonated. GetResourceSet with
        // tryParents true falls back to parent cultures when the exact culture has no resources.
        System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager(typeof(Localization.Strings));
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentUICulture;
        ImpersonationHelper.RunImpersonated(() =>
        {
          culture = System.Globalization.CultureInfo.CurrentUICulture;
        }, "CurrentUICulture");
        System.Collections.IDictionaryEnumerator enumerator = resourceManager.GetResourceSet(culture, true, true).GetEnumerator();

        string path = System.IO.Path.Combine(Constants.File.ApplicationBasePath, "TextTranslations.xml");
        // The file is deleted and rebuilt on every call, with each resource becoming a child of
        // the Text root. For example, key "Welcome" with value "Hello" is written as
        // <Text><Welcome>Hello</Welcome></Text>. A resource whose value is not a string fails the
        // cast, the exception is swallowed, and writing stops at that entry.
        if (path.isSafeExists())
          path.SafeDeleteFile();
        
        xmlTextWriter = new XmlTextWriter(path, null);
        xmlTextWriter.WriteStartDocument();
        xmlTextWriter.WriteStartElement("Text", "");
        while (enumerator.MoveNext())
        {
          if (enumerator.Key != null)
          {
            xmlTextWriter.WriteStartElement((string) enumerator.Key, "");
            xmlTextWriter.WriteString((string) enumerator.Value);
            xmlTextWriter.WriteEndElement();
          }
        }
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndDocument();
        xmlTextWriter.Close();
      }
      catch (Exception)
      {
      }
      finally
      {
        if (xmlTextWriter != null)
          xmlTextWriter.Dispose();
      }
    }

    /// <summary>
    /// Returns the inner text of the first Text/stringToGet element, so "Welcome" gives "Hello"
    /// after the example above. It returns an empty string when the file is missing, when nothing
    /// matches, or when stringToGet forms an invalid XPath, since that error is swallowed as well.
    /// </summary>
    public static string GetUiLauncherText(string stringToGet)
    {
      string str = "";
      try
      {
        string path = System.IO.Path.Combine(Constants.File.ApplicationBasePath, "TextTranslations.xml");
        if (path.isSafeExists())
        {
          // DTD processing is prohibited and no resolver is set, so loading the file cannot pull
          // in external entities or documents.
          XmlReaderSettings xmlReaderSettings = new XmlReaderSettings()
          {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
          };
          using (XmlReader xmlReader = XmlReader.Create(path, xmlReaderSettings))
          {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(xmlReader);
            XmlNodeList xmlNodeList = xmlDocument.SelectNodes("Text/" + stringToGet);
            if (xmlNodeList != null)
            {
              if (xmlNodeList.Count > 0)
                str = xmlNodeList[0].InnerText;
            }
          }
        }
      }
      catch (Exception)
      {
      }
      return str;
    }
  }
}
