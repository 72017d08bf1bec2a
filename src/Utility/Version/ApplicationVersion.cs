/*
 * Describes the running application as a name plus a version string. Current prefers the static
 * VersionFetcher when one is set. Otherwise it reads the entry assembly's name and informational
 * version, which may be null, and falls back to fixed values when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public ApplicationVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public static IAppVersionFetcher VersionFetcher { get; set; }
        public override string ToString()
        {
            return Name + " " + Version;
        }

        public static ApplicationVersion Current()
        {
            if (VersionFetcher != null)
            {
                return VersionFetcher.Version();
            }
            var entryAssembly = Assembly.GetEntryAssembly();

            if (entryAssembly == null)
            {
                return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
            }

            return new ApplicationVersion(entryAssembly.GetName().Name, entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        }
    }
}
