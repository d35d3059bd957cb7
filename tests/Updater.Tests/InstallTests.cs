/*
 * Runs a first-time install end to end against the local test server: sign in, download the update
 * zip, fetch a package it lists, then set up the agency's folders, shortcuts, config and uninstall
 * entry. The served folder holds runtime.zip and ralnodex.zip, and required.packages inside the
 * zip points at runtime.zip by URL, so the installer has to make a second download. The CMS's
 * existing settings file is found through a registry value, and its attach inbox is expected to
 * carry over into the new config.ini.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Updater.Tests
{
    public class InstallTests : TempFolderTest
    {
        [Fact]
        public async Task SignInThenInstallDownloadsAndSetsUpTheAgency()
        {
            var server = StandInServer.Folder;
            MakeZip(Path.Combine(server, "runtime.zip"), ("Runtime/runtime.dll", "runtime"));
            var zip = MakeZip(Path.Combine(server, "ralnodex.zip"), ("version.dat", "6.2.0.1"), ("RalnoDexCMS.exe", "cms"), ("Updater.exe", "updater"),
                ("required.packages", $"{{\"Packages\":[{{\"Id\":\"Runtime\",\"Version\":\"1.0\",\"Description\":\"Runtime\",\"URL\":\"http://127.0.0.1:{StandInServer.Port}/runtime.zip\"}}]}}"));
            // The CMS's own config names an attach inbox, through the registry.
            var inbox = Dir("Inbox");
            var cmsConfig = Path.Combine(Root, "cms.ini");
            File.WriteAllText(cmsConfig, $"[Attach]\nAttachInBox[1]={inbox}\n");
            // The key takes the agency id as an eight-digit zero-padded number, 1234 becoming
            // 00001234.
            Registry.SetValue($@"HKEY_CURRENT_USER\SOFTWARE\RalnoDex\RalnoDex CMS\Launch\{int.Parse(StandInServer.Agency):D8}\V5", "ConfigFile", cmsConfig);

            // As App.Install with no arguments, then LoginView.Install_Click.
            var config = Config.Instance;
            config.UpdateMode = UpdateMode.Install;
            var (success, message) = await StandInServer.SignIn(StandInServer.Password);
            Assert.True(success, message);
            config.AgencyId = StandInServer.Agency;
            config.CreateShortcut = true;
            // Migration and launch are off so the run only installs and does not start the
            // program.
            config.Migrate5xTools = false;
            config.LaunchWhenFinished = false;

            // The download reports its progress, in bytes of the zip.
            var downloadProgress = false;
            // The flag is set once any progress report gives the zip's byte size as its total.
            var (completed, error) = RunInstaller((sender, e) => downloadProgress |= e.Total == new FileInfo(zip).Length);

            Assert.Null(error);
            Assert.True(completed);
            Assert.True(downloadProgress);
            var agency = Path.Combine(config.LocalAppData, "RalnoDex", StandInServer.Agency);
            var program = Path.Combine(agency, "Program");
            Assert.Equal(program, config.Destination);
            Assert.Equal("cms", File.ReadAllText(Path.Combine(program, "RalnoDexCMS.exe")));
            Assert.Equal("runtime", File.ReadAllText(Path.Combine(program, "Runtime", "runtime.dll")));
            Assert.Contains("\"Id\":\"Runtime\"", File.ReadAllText(Path.Combine(program, "installed.packages")));
            foreach (var folder in new[] { config.DesktopFolder, config.StartPageFolder })
            {
                Assert.Contains("Path=" + Path.Combine(program, "RalnoDexCMS.exe"), File.ReadAllText(Path.Combine(folder, "RalnoDex6.lnk")));
            }
            var ini = File.ReadAllText(Path.Combine(agency, "config.ini"));
            // config.ini points its cache, client and transfer paths at folders beside Program
            // under the agency folder.
            Assert.Contains("sDir_Haw=" + Path.Combine(agency, "Cache"), ini);
            Assert.Contains("sDir_Client=" + Path.Combine(agency, "Client"), ini);
            Assert.Contains("sDir_Rater=" + Path.Combine(agency, "Transfer"), ini);
            Assert.Contains("AttachInBox[1]=" + inbox, ini);
            Assert.True(File.Exists(Path.Combine(agency, "Client", "seatkey.dat")));
            Assert.Equal("6.2.0.1", Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\RalnoDex6", "DisplayVersion", null));
            // The downloaded zip is gone once the install completes.
            Assert.False(File.Exists(config.InstallationPackage));
        }
    }
}
