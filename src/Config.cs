/*
 * Holds the settings shared by the whole updater as one lazily created instance, reached through
 * Instance. AddLogLine sends each line to Trace and also keeps it in a buffer, and GetLog returns
 * that buffer, for example to the debug view.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;

namespace Updater
{
    public class Config
    {
        public string Destination { get; set; }
        public bool LaunchWhenFinished { get; internal set; } = true;
        public bool RemoveDestinationFolder { get; internal set; } = false;
        public string UpdateUrl { get; set; }
        public string ProgramToLaunch { get; set; }
        public string ProgramToLaunchParametersEncoded { get; internal set; }
        public String AgencyId { get; set; }
        public Boolean CreateShortcut { get; internal set; } = false;
        public bool CreateInstallLaunchShortcut { get; internal set; } = false;
        public Boolean Migrate5xTools { get; set; }

        /// <summary>
        /// These folder defaults are resolved once, when the single instance is first created.
        /// </summary>
        public string DesktopFolder { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
        public string StartPageFolder { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs);
        public string LocalAppData { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        public UpdateMode UpdateMode { get; set; } = UpdateMode.AutoUpdate;



        public HSEnvironment Environment { get; internal set; } = HSEnvironment.Production;

        public string AuthenticateUrl { get; internal set; }

        public string LogoutUrl { get; internal set; }
        public string InstallationPackage { get; internal set; }
        
        public void AddLogLine(string line)
        {
            Trace.WriteLine(line);
            // The buffer keeps every line since the instance was created and is not cleared by
            // this class.
            StageTrace.AppendLine(line);
        }

        public string GetLog()
        {
            return StageTrace.ToString();
        }

        protected StringBuilder StageTrace = new StringBuilder();

        /// <summary>
        /// Lazy builds the instance on first access to Instance. With the default constructor it is
        /// thread-safe, so only one Config is ever created.
        /// </summary>
        private static readonly Lazy<Config> lazy =
            new Lazy<Config>(() => new Config());

        public static Config Instance 
        {
            get
            {
                return lazy.Value;
            }
        }

        public UpdatePackages RequiredPackages { get; internal set; }
        public UpdatePackages InstalledPackages { get; internal set; }
    }
}
