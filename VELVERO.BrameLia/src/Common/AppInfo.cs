  /*
   * Computes two display strings lazily, once per AppInfo instance. The first is the entry
   * assembly's version in major.minor.build form, with an optional informational suffix. The
   * second describes the installed .NET Framework 4.x, read from the registry. Each value is built
   * inside a Lazy<string> the first time its property is read, so the reflection and registry work
   * run at most once per instance and later reads return the cached string.
   */
  using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;

namespace VELVERO.BrameLia.Common
{
    public class AppInfo
    {
        private readonly Lazy<string> _versionString = new Lazy<string>(() =>
        {
            var version = "";

            var versionAttribute =
                Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyInformationalVersionAttribute)) as
                    AssemblyInformationalVersionAttribute;

            if (versionAttribute != null)
            {
                version = versionAttribute.InformationalVersion;
                if (version.Contains("."))
                {
                    version = "";
                }
            }

            var ver = Assembly.GetEntryAssembly().GetName().Version.ToString();
            var verTokens = ver.Split('.');

            if (verTokens.Length != 3)
            {
                if (verTokens.Length == 4)
                {
                    ver = string.Join(".", new[] { verTokens[0], verTokens[1], verTokens[2] });
                }
                else
                {
                    ver = string.Join(".", new[] { verTokens[0], verTokens[1], verTokens[2] });
                }
            }

            if (!string.IsNullOrEmpty(version))
            {
                ver += "-" + version;
            }

            return ver;
        });

        /// <summary>
        /// Reads the 32-bit registry view of LocalMachine. A missing v4 Full subkey is reported as
        /// "older than 4.5".
        /// </summary>
        private readonly Lazy<string> _dotnetVersionString = new Lazy<string>(() =>
        {
            using (var installedVersions = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (installedVersions == null)
                {
                    return "older than 4.5";
                }

                // Convert.ToInt32 turns a missing Release value (null) into 0, which passes no
                // threshold and ends in "older than 4.5".
                var value = Convert.ToInt32(installedVersions.GetValue("Release"));

                // Thresholds are tested from highest to lowest, so the first match is the newest
                // release the value reaches. For example, 461900 fails the 528040 test, passes
                // 461808, and gives "4.7.2 or later".
                if (value >= 528040)
                    return "4.8 or later";
                if (value >= 461808)
                    return "4.7.2 or later";
                if (value >= 461308)
                    return "4.7.1 or later";
                if (value >= 460798)
                    return "4.7 or later";
                if (value >= 394802)
                    return "4.6.2 or later";
                if (value >= 394254)
                    return "4.6.1 or later";
                if (value >= 393295)
                    return "4.6 or later";
                if (value >= 393273)
                    return "4.6 RC or later";
                if (value >= 379893)
                    return "4.5.2 or later";
                if (value >= 378675)
                    return "4.5.1 or later";
                if (value >= 378389)
                    return "4.5 or later";
                // This line should never execute. A non-null release key should mean
                // that 4.5 or later is installed.
                return "older than 4.5";
            }
        }
        );

        public string VersionString => _versionString.Value ;

        public string DotnetVersionString => _dotnetVersionString.Value;
    }
}
#pragma warning restore 1591
