using System;
using System.IO;
using System.IO.Compression;
using Xunit;

// Config.Instance and the current directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// Gives each test its own temp folders, as the current directory and as the user's folders,
    /// and a Config with nothing left over from another test.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        readonly string oldCurrentDirectory = Environment.CurrentDirectory;

        protected TempFolderTest()
        {
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;

            var config = Config.Instance;
            config.LocalAppData = Dir("LocalAppData");
            config.DesktopFolder = Dir("Desktop");
            config.StartPageFolder = Dir("StartMenu");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", config.LocalAppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("AppData"));

            config.UpdateMode = UpdateMode.AutoUpdate;
            config.Environment = HSEnvironment.Production;
            config.Destination = null;
            config.UpdateUrl = null;
            config.InstallationPackage = null;
            config.ProgramToLaunch = null;
            config.ProgramToLaunchParametersEncoded = null;
            config.AgencyId = null;
            config.AuthenticateUrl = null;
            config.LogoutUrl = null;
            config.CreateShortcut = false;
            config.CreateInstallLaunchShortcut = false;
            config.Migrate5xTools = false;
            config.LaunchWhenFinished = true;
            config.RequiredPackages = null;
            config.InstalledPackages = null;
        }

        /// <summary>A folder under this test's root, made if missing.</summary>
        protected string Dir(params string[] parts)
        {
            var path = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A zip under this test's root holding the named entries with their text.</summary>
        protected string MakeZip(string name, params (string entry, string text)[] entries)
        {
            var path = Path.Combine(Root, name);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var (entry, text) in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    {
                        writer.Write(text);
                    }
                }
            }
            return path;
        }

        /// <summary>Runs the installer with the handlers InstallView gives it.</summary>
        internal (bool completed, ErrorDetailEventArgs error) RunInstaller(EventHandler<InstallProgress> progress = null)
        {
            var installer = new Installer();
            var completed = false;
            ErrorDetailEventArgs error = null;
            installer.ProgressChanged += progress;
            installer.Completed += (sender, e) => completed = true;
            installer.Error += (sender, e) => error = e;
            installer.ShowForceCloseButton += (sender, show) => { };
            installer.Start();
            return (completed, error);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldCurrentDirectory;
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
