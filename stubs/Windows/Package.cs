// Stand-in for the Windows Runtime package identity (Windows.ApplicationModel.Package) and package
// manager (Windows.Management.Deployment.PackageManager) on Linux. The process's package is named by
// the environment variable PACKAGE_FAMILY_NAME; a package is installed when its folder
// $STANDIN_HOME/Packages/<FamilyName>/ exists.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;

namespace Windows
{
    /// <summary>Where the stand-in keeps its state: $STANDIN_HOME (default $HOME/.standin), read at each call.</summary>
    internal static class StandInFolders
    {
        internal static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("STANDIN_HOME");
                if (!string.IsNullOrEmpty(home))
                {
                    return home;
                }

                string userHome = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(userHome))
                {
                    userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }

                return Path.Combine(userHome, ".standin");
            }
        }

        internal static string PackageFolder(string familyName)
        {
            return Path.Combine(Home, "Packages", familyName);
        }

        /// <summary>Writes a new file and moves it into place, so a reader never sees half a file.</summary>
        internal static void WriteAtOnce(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, text);
            if (File.Exists(file))
            {
                File.Replace(temporary, file, null);
            }
            else
            {
                File.Move(temporary, file);
            }
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string familyName)
        {
            Id = new PackageId(familyName);
        }

        /// <summary>The package of this process, from PACKAGE_FAMILY_NAME.</summary>
        /// <exception cref="InvalidOperationException">The process has no package identity.</exception>
        public static Package Current
        {
            get
            {
                string familyName = Environment.GetEnvironmentVariable("PACKAGE_FAMILY_NAME");
                if (string.IsNullOrEmpty(familyName))
                {
                    throw new InvalidOperationException("The process has no package identity.");
                }

                return new Package(familyName);
            }
        }

        public PackageId Id { get; }
    }

    public sealed class PackageId
    {
        internal PackageId(string familyName)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>The installed packages with this family name (none or one); the user is not checked.</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            if (!string.IsNullOrEmpty(packageFamilyName)
                && Directory.Exists(StandInFolders.PackageFolder(packageFamilyName)))
            {
                return new[] { new Package(packageFamilyName) };
            }

            return new Package[0];
        }
    }
}
