// Stand-in for Windows.Management.Deployment.PackageManager and Windows.ApplicationModel Package, PackageId and PackageVersion (the Windows package manager): the installed packages are listed in InstalledPackages.txt beside the program, one "family name=version" line each (e.g. "TorritixInc.TorritixDigitalDelivery_htrsf667h5kn2=1.2.3.0"); no file or no line: nothing installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>The file that lists the installed packages: InstalledPackages.txt in the program's folder.</summary>
        public static string InstalledPackagesFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstalledPackages.txt");

        /// <summary>
        /// The packages installed for a user; every user sees the same list here. The file is read
        /// anew on each call, so what is listed in between is seen.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            if (!File.Exists(InstalledPackagesFile))
            {
                return Enumerable.Empty<Package>();
            }

            return File.ReadAllLines(InstalledPackagesFile)
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim().Length > 0)
                .Select(parts => new Package(new PackageId(parts[0].Trim(), System.Version.Parse(parts[1].Trim()))))
                .ToList();
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(PackageId id)
        {
            this.Id = id;
        }

        public PackageId Id { get; }
    }

    /// <summary>
    /// A package's identity, from its family name ("Name_PublisherId") and version. The full name
    /// is "Name_Version_Architecture_ResourceId_PublisherId", with a neutral architecture and no
    /// resource id.
    /// </summary>
    public sealed class PackageId
    {
        internal PackageId(string familyName, System.Version version)
        {
            var separator = familyName.LastIndexOf('_');
            var name = separator < 0 ? familyName : familyName.Substring(0, separator);
            var publisherId = separator < 0 ? string.Empty : familyName.Substring(separator + 1);
            this.FamilyName = familyName;
            this.FullName = $"{name}_{version}_neutral__{publisherId}";
            this.Version = new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)Math.Max(version.Build, 0),
                Revision = (ushort)Math.Max(version.Revision, 0)
            };
        }

        public string FamilyName { get; }

        public string FullName { get; }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}
