/*
 * Covers the manual update, which the user runs from an update folder: the installer copies that
 * folder over the installation named in Config.Destination. The first test runs it to completion;
 * the second runs it from inside the installation itself and expects the installer to exit rather
 * than copy.
 */
using System;
using System.IO;
using Xunit;

namespace Updater.Tests
{
    public class ManualUpdateTests : TempFolderTest
    {
        [Fact]
        public void ManualUpdateCopiesTheUpdaterFolderAndSkipsTheInstalledVersion()
        {
            var installed = Dir("Installed");
            File.WriteAllText(Path.Combine(installed, "version.dat"), "6.1.0.0");
            File.WriteAllText(Path.Combine(installed, "RalnoDexCMS.exe"), "old");
            // The updater runs from the update's folder.
            var update = Dir("Update");
            File.WriteAllText(Path.Combine(update, "version.dat"), "6.2.0.0");
            File.WriteAllText(Path.Combine(update, "RalnoDexCMS.exe"), "new");
            File.WriteAllText(Path.Combine(Dir("Update", "Help"), "readme.txt"), "help");
            Environment.CurrentDirectory = update;
            // As App.StandAloneUpdate and ManualUpdateView leave Config.
            Config.Instance.UpdateMode = UpdateMode.ManualUpdate;
            Config.Instance.LaunchWhenFinished = false;
            Config.Instance.Destination = installed;

            var (completed, error) = RunInstaller();

            Assert.Null(error);
            Assert.True(completed);
            Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "RalnoDexCMS.exe")));
            Assert.Equal("help", File.ReadAllText(Path.Combine(installed, "Help", "readme.txt")));
            Assert.Equal("[Update]\r\nSkipVersion=6.1.0.0", File.ReadAllText(Path.Combine(installed, "RalnoDex.NoAutoUpdate.inc")));
            // The in-progress marker must not remain after a completed update.
            Assert.False(File.Exists(Path.Combine(installed, "RalnoDex.UpdateInProgress.inc")));
        }

        [Fact]
        public void ManualUpdateRunFromTheInstallationRelaunchesFromATempCopy()
        {
            var installed = Dir("Installed");
            File.WriteAllText(Path.Combine(installed, "RalnoDexCMS.exe"), "old");
            // With no package to take the updater from, the installation's own is copied; this one exits at once.
            File.Copy("/bin/true", Path.Combine(installed, "Updater.exe"));
            Environment.CurrentDirectory = installed;
            Config.Instance.UpdateMode = UpdateMode.ManualUpdate;
            Config.Instance.Destination = installed;
            var installer = new Installer();
            var exited = false;
            installer.Exit += (sender, e) => exited = true;

            // Start is expected to raise Exit, since the folder it runs from is the destination
            // itself.
            installer.Start();

            Assert.True(exited);
        }
    }
}
