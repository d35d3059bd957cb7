/*
 * Keeps a JSON-backed list of update packages and works out which required packages still need
 * installing. Load reads the list from a file, or starts empty when the file is absent, and
 * remembers the path so Save writes back to it. ForEachDifference walks the required list against
 * the installed list, skips packages that don't fit the machine, and calls back for each one that
 * is missing or at another version. GetDifferenceCount counts those same calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Updater
{
    public class UpdatePackages
    {
        public List<UpdatePackage> Packages { get; set; } = new List<UpdatePackage>();

        /// <summary>
        /// Kept out of the JSON, so the path is never written into the file it names.
        /// </summary>
        [ScriptIgnore]
        public string Filename { get; private set; }

        public static UpdatePackages Load(string filename)
        {
            UpdatePackages packages = null;
            if (File.Exists(filename))
            {
                var contents = File.ReadAllText(filename);

                var ser = new JavaScriptSerializer();
                packages = ser.Deserialize<UpdatePackages>(contents);
            }
            else
            {
                packages = new UpdatePackages();
            }

            // Set on both branches, so Save always writes to the path given to Load, even for a
            // new empty list.
            packages.Filename = filename;
            return packages;
        }

        public void Save()
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(Filename, ser.Serialize(this));
        }

        /// <summary>
        /// Clears LocalFilename before storing, then removes every entry with the same Id, so the
        /// list keeps one entry per Id and the updated one moves to the end.
        /// </summary>
        public void Update(UpdatePackage package)
        {
            package.LocalFilename = null;
            this.Packages.RemoveAll(i => i.Id == package.Id);
            this.Packages.Add(package);
        }

        public static int GetDifferenceCount(UpdatePackages required, UpdatePackages installed)
        {
            int count = 0;
            // Uses the same filter as the install pass, so the count equals the number of packages
            // the install would act on. Each call also repeats the registry lookups and log lines.
            UpdatePackages.ForEachDifference(required, installed, requiredPackage => { count++; });

            return count;
        }

        /// <summary>
        /// Reads the pv value under the given key. Registry.GetValue returns null when the key is
        /// missing, and a zero or empty version is also treated as not found.
        /// </summary>
        static string GetWebViewVersion(string root)
        {
            var version = Registry.GetValue(root, "pv", null) as string;
            if (version == "0.0.0.0" || version == "")
            {
                version = null;
            }
            if (version != null)
            {
                Config.Instance.AddLogLine("WebView v" + version + " found at " + root);
            }
            else
            {
                Config.Instance.AddLogLine("WebView not found at " + root);
            }
            return version;
        }
        static bool UseFixedWebView2()
        {
            var f = Path.Combine(Config.Instance.Destination, "RalnoDex.UseFixedWebView2.inc");
            if (File.Exists(f))
            {
                return true;
            }
            return false;
        }
        static bool IsWebViewInstalled()
        {
            var v = GetWebViewVersion("HKEY_CURRENT_USER\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            // Each ?? tries the next location only while nothing has been found, so this order
            // decides which key is logged as the source.
            v = v ?? GetWebViewVersion("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            v = v ?? GetWebViewVersion("HKEY_CURRENT_USER\\Software\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            v = v ?? GetWebViewVersion("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");

            return v != null;
        }

        public static void ForEachDifference(UpdatePackages required, UpdatePackages installed, Action<UpdatePackage> action)
        {
            // Packages are visited in list order. An OSBit other than 64 or 32, such as null,
            // passes the architecture check on every system.
            foreach (var requiredPackage in required.Packages)
            {
                // Only install 64 bit applications on 64bit systems and 32 bit applications on 32 bit systems.
                if (requiredPackage.OSBit == "64" && !Environment.Is64BitOperatingSystem || requiredPackage.OSBit == "32" && Environment.Is64BitOperatingSystem)
                {
                    continue;
                }
                // Packages marked IsWebViewInstalled are skipped when a runtime is found, unless
                // the marker file in Config.Instance.Destination exists; in that case they are
                // always offered.
                if (requiredPackage.SkipIf == "IsWebViewInstalled" && !UseFixedWebView2() && IsWebViewInstalled())
                {
                    continue;
                }
                if (requiredPackage.SkipIf == "IsArm" && UpdatePackages.IsArm())
                {
                    continue;
                }

                // Matching is by Id, and the first match wins. Any version string that differs
                // counts, so an installed 2.0 against a required 1.9 still triggers the action.
                var p = installed.Packages.FirstOrDefault(i => i.Id == requiredPackage.Id);
                // If the package is installed.
                if (p != null)
                {
                    // If the installed version doesn't match the version required.
                    if (p.Version != requiredPackage.Version)
                    {
                        // Install new package.
                        action(requiredPackage);
                    }
                }
                else
                {
                    // Install missing package.
                    action(requiredPackage);
                }
            }
        }

        /// <summary>
        /// True when the current process runs as Arm or Arm64; packages marked IsArm are skipped in
        /// that case.
        /// </summary>
        private static bool IsArm()
        {
            var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
            return architecture == System.Runtime.InteropServices.Architecture.Arm
                || architecture == System.Runtime.InteropServices.Architecture.Arm64;
        }
    }
}
