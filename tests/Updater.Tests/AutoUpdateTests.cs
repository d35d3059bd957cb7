/*
 * Checks the unattended update from a local zip: the installer extracts the package over the
 * destination, then removes the zip, and it refuses an entry whose path climbs out of the
 * destination. StartAutoUpdate sets the three Config values the update reads before RunInstaller
 * starts it.
 */
using System.IO;
using Xunit;

namespace Updater.Tests
{
    public class AutoUpdateTests : TempFolderTest
    {
        // As App.Install sets Config for "/p ZIP /d DIR".
        string StartAutoUpdate(string destination, params (string entry, string text)[] entries)
        {
            var config = Config.Instance;
            config.UpdateMode = UpdateMode.AutoUpdate;
            config.InstallationPackage = MakeZip("update.zip", entries);
            config.Destination = destination;
            return config.InstallationPackage;
        }

        [Fact]
        public void UpdateFromPackageReplacesReadOnlyFilesAndDeletesThePackage()
        {
            var destination = Dir("Install");
            var program = Path.Combine(destination, "RalnoDexCMS.exe");
            File.WriteAllText(program, "old");
            // Read-only, so the test shows the update can still overwrite a protected file.
            File.SetAttributes(program, FileAttributes.ReadOnly);
            var package = StartAutoUpdate(destination, ("version.dat", "6.2.0.1"), ("RalnoDexCMS.exe", "new"), ("Help/readme.txt", "help"));

            var (completed, error) = RunInstaller();

            Assert.Null(error);
            Assert.True(completed);
            Assert.Equal("new", File.ReadAllText(program));
            Assert.Equal("help", File.ReadAllText(Path.Combine(destination, "Help", "readme.txt")));
            Assert.False(File.Exists(package));
        }

        [Fact]
        public void EntryLeavingTheDestinationRaisesErrorAndWritesNothingOutside()
        {
            var destination = Dir("Install");
            // The ../ entry would resolve to Root, the folder above Install, which is where the
            // last assert looks for outside.txt.
            StartAutoUpdate(destination, ("version.dat", "6.2.0.1"), ("../outside.txt", "x"));

            var (completed, error) = RunInstaller();

            Assert.False(completed);
            // GetException gives the exception carried by the Error event.
            Assert.IsType<InvalidDataException>(error.GetException());
            Assert.False(File.Exists(Path.Combine(Root, "outside.txt")));
        }
    }
}
