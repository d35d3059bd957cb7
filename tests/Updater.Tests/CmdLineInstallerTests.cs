/*
 * Tests the command-line entry points of CmdLineInstaller: a silent install that needs an agency
 * and a known environment, and GetCommandLine, which signs in to the local test server and prints
 * numbered deployment commands. Failures come out as text, so Capture gathers either trace output
 * or console output around the call, and the tests search that text. Each test fills a CommandLine
 * as the switches would.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    public class CmdLineInstallerTests : TempFolderTest
    {
        /// <summary>Runs the action with the trace lines or the console output caught.</summary>
        static string Capture(Action action, bool console = false)
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            var consoleOut = Console.Out;
            if (console)
                Console.SetOut(output);
            else
                Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                Console.SetOut(consoleOut);
            }
            return output.ToString();
        }

        [Fact]
        public void SilentInstallIntoTheEnvironmentsAgencyFolder()
        {
            // As "/s /p ZIP /ca 1234 /env dev" gives them.
            var commandLine = new CommandLine
            {
                CmdLineAgencyId = "1234",
                EnvironmentShortName = "dev",
                InstallationPackage = MakeZip("ralnodex.zip", ("version.dat", "6.2.0.1"), ("RalnoDexCMS.exe", "cms")),
            };

            new CmdLineInstaller().Install(commandLine);

            // The agency folder joins the agency id and the environment's short name, 1234 and dev
            // giving 1234-dev, while the shortcuts use the long name, 1234-Development.
            var agency = Path.Combine(Config.Instance.LocalAppData, "RalnoDex", "1234-dev");
            Assert.Equal("cms", File.ReadAllText(Path.Combine(agency, "Program", "RalnoDexCMS.exe")));
            Assert.True(File.Exists(Path.Combine(Config.Instance.DesktopFolder, "1234-Development.lnk")));
            Assert.True(File.Exists(Path.Combine(Config.Instance.StartPageFolder, "1234-Development.lnk")));
            Assert.Contains("CmsConfigEnvironment = dev", File.ReadAllText(Path.Combine(agency, "Client", "RalnoDex.TestConfigFiles.inc")));
        }

        [Theory]
        [InlineData(null, "dev", "ERROR: Requires \"/ca (agencyId)\" in the command line")]
        [InlineData("1234", "nowhere", "ERROR: Invalid Environment!")]
        public void SilentInstallWithoutAgencyOrWithUnknownEnvironmentInstallsNothing(string agency, string environment, string expected)
        {
            var commandLine = new CommandLine
            {
                CmdLineAgencyId = agency,
                EnvironmentShortName = environment,
                InstallationPackage = MakeZip("ralnodex.zip", ("version.dat", "6.2.0.1"), ("RalnoDexCMS.exe", "cms")),
            };

            var trace = Capture(() => new CmdLineInstaller().Install(commandLine));

            Assert.Contains(expected, trace);
            // Neither error may leave anything installed: the product folder under LocalAppData
            // must not even exist.
            Assert.False(Directory.Exists(Path.Combine(Config.Instance.LocalAppData, "RalnoDex")));
        }

        [Fact]
        public void EnvironmentShortNameMatchesWithoutRegardToCase()
        {
            Assert.Equal(HSEnvironment.Development, Constants.GetEnvironment("DEV").Environment);
        }

        [Fact]
        public void GetCommandLinePrintsTheFiveDeploymentCommandLines()
        {
            _ = StandInServer.Folder; // starts the stand-in
            var commandLine = new CommandLine
            {
                CmdLineAgencyId = StandInServer.Agency,
                CmdLineUsername = StandInServer.Initials,
                CmdLinePassword = StandInServer.Password,
                EnvironmentShortName = "dev",
            };

            // GetCommandLine returns a Task; Wait blocks so all output is written before Capture
            // puts the console back.
            var output = Capture(() => new CmdLineInstaller().GetCommandLine(commandLine).Wait(), console: true);

            var lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var url = $"/u http://127.0.0.1:{StandInServer.Port}/ralnodex.zip";
            for (int number = 1; number <= 5; number++)
            {
                // Each command is expected on the line right after its header, which starts with
                // its number and a dot, such as 2. followed by a space.
                var header = Array.FindIndex(lines, line => line.StartsWith($"{number}. "));
                Assert.True(header >= 0, output);
                var command = lines[header + 1];
                Assert.Contains("/env dev", command);
                Assert.Contains($"/ca {StandInServer.Agency}", command);
                // A command carries the download URL exactly when it has /s, so a non-silent
                // command must not carry it.
                Assert.Equal(command.Contains(" /s "), command.Contains(url));
            }
            // Four of the five are silent with the URL right after /s; the fifth therefore has
            // neither.
            Assert.Equal(4, Array.FindAll(lines, line => line.Contains(" /s " + url)).Length);
        }

        [Fact]
        public void GetCommandLineWithoutPasswordSaysWhatIsMissing()
        {
            var commandLine = new CommandLine { CmdLineAgencyId = "1234", CmdLineUsername = "AB" };

            var output = Capture(() => new CmdLineInstaller().GetCommandLine(commandLine).Wait(), console: true);

            Assert.Contains("ERROR: Missing Command Line: /cp (Password)", output);
        }
    }
}
