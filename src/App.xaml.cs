/*
 * Startup entry point of the updater. It reads the parsed command line, picks exactly one mode,
 * and either runs that mode inside the startup handler or shows MainWindow as a modal dialog.
 * Modes that finish without a window call ShutDown, which ends the process. These are the
 * elevation relaunch, the command-line query, silent install, tool import, launching an installed
 * program and the temp-folder relaunch. Install and StandAloneUpdate first write what MainWindow
 * needs into the shared Config singleton, so those values must be set before the window is
 * created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Security.Principal;
using System.Reflection;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Parsed once when App is constructed, and every startup branch reads its flags and values
        /// from it.
        /// </summary>
        CommandLine mCommandLine = new CommandLine();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

                // Relative paths then resolve against the executable's folder rather than the
                // folder the updater was started from.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

                Trace.WriteLine($"------- Starting up: {DateTime.Now} ---------");

                // Argument errors are only logged, and execution continues with whatever values
                // were parsed.
                if (mCommandLine.Errors.Count > 0)
                {
                    Trace.WriteLine($"Command Line Errors: {mCommandLine.Errors.Count}");
                    foreach (var error in mCommandLine.Errors)
                    {
                        Trace.WriteLine(error);
                    }
                    Trace.WriteLine($"Program may not execute properly!");
                }

                // Branches are tested in this order and only the first match runs. When elevation
                // is requested but the process is already elevated, the chain goes on to the other
                // flags, so the elevated copy, started with the same arguments, does the real
                // work.
                if (mCommandLine.RunAsAdmin && !IsAdministrator())
                {
                    RunAsAdmin();
                }
                else if (mCommandLine.GetCmdLine)
                    GetCommandLine();
                else if (mCommandLine.Silent)
                    InstallSilent();
                else if (mCommandLine.StandaloneUpdate)
                    StandAloneUpdate();
                else if (mCommandLine.ImportVELDATOTools)
                    ImportVELDATOTools();
                else if (mCommandLine.InstallOrLaunch)
                    InstallOrLaunch();
                else if (LaunchedFromDestination())
                {
                    // With no mode flag set, the destination check runs before Install. The temp
                    // copy started here lives in another folder, so its own check fails and it
                    // reaches Install.
                    LaunchFromTempFolder();
                }
                else
                {
                    Install();
                }
            }
            catch (Exception ex)
            {
                // Failures in the chosen mode are traced with the message only, without a stack
                // trace.
                Trace.WriteLine($"ERROR: {ex.Message}");
            }
        }

        /// <summary>
        /// Tests the current token for the built-in Administrators role. Under UAC, a non-elevated
        /// token of an administrator account returns false.
        /// </summary>
        private static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void RunAsAdmin()
        {
            if(!IsAdministrator())
            {
                try
                {
                    var exeName = Process.GetCurrentProcess().MainModule.FileName;
                    ProcessStartInfo startInfo = new ProcessStartInfo(exeName);                    
                    var args = Environment.GetCommandLineArgs().Skip(1);
                    // Each original argument is wrapped in double quotes so values with spaces
                    // survive the relaunch: arguments /silent and C:\My App become "/silent"
                    // "C:\My App".
                    startInfo.Arguments = string.Join(" ", args.Select(i => "\"" + i + "\""));
                    // The runas verb asks Windows to start the copy elevated through a UAC prompt.
                    // Declining the prompt throws, and the exception is logged.
                    startInfo.Verb = "runas";
                    Process.Start(startInfo);

                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ERROR: {ex.Message}");
                }
                // This process exits whether or not the elevated copy started, so work continues
                // only in the copy.
                ShutDown();
            }
        }

        /// <summary>
        /// Returns the full path of the program executable inside the agency's Program folder, or
        /// null when the environment short name is unknown. As a side effect it changes Config
        /// before the folder is looked up.
        /// </summary>
        private string GetProgramPath()
        {
            Trace.WriteLine("Getting Environment...");
            EnvironmentInfo environment = Constants.GetEnvironment(mCommandLine.EnvironmentShortName);

            if (environment == null)
            {
                Trace.WriteLine("ERROR: Invalid Environment!");
                return null;
            }

            // Set Environment so the folder paths are appropriate
            Config config = Config.Instance;
            config.Environment = environment.Environment;
            config.AgencyId = mCommandLine.CmdLineAgencyId;

            var path = AgencyFolder.Get("Program");
            return Path.Combine(path, "RalnoDexCMS.exe");
        }

        /// <summary>
        /// Three-state result: null when the environment is invalid, otherwise whether the
        /// executable exists. Callers must treat null differently from false.
        /// </summary>
        private bool? IsHS6Installed()
        {
            var path = GetProgramPath();

            if (path == null) {
                return null;
            }

            return File.Exists(path);
        }

        /// <summary>
        /// Starts the installed program and exits if its executable exists, otherwise runs the
        /// interactive Install. An invalid environment does nothing.
        /// </summary>
        private void InstallOrLaunch()
        {
            var path = GetProgramPath();

            if (path == null)
            {
                return;
            }

            if (File.Exists(path))
            {
                var process = Process.Start(path);

                // WaitForInputIdle blocks until the started program is idle and waiting for input,
                // so its main window usually exists before MainWindowHandle is read. A zero handle
                // skips the foreground call.
                process.WaitForInputIdle();

                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    WindowHelpers.SetForegroundWindow(process.MainWindowHandle);
                }

                ShutDown();
            }
            else
            {
                Install();
            }
        }

        /// <summary>
        /// Copies destination, update URL, launch target, encoded launch parameters and package
        /// path from the command line into Config, then shows MainWindow modally. ShowDialog blocks
        /// until that window closes.
        /// </summary>
        private void Install()
        {
            Trace.WriteLine("Getting Environment...");
            EnvironmentInfo environment = Constants.GetEnvironment(mCommandLine.EnvironmentShortName);

            if (environment == null)
            {
                Trace.WriteLine("ERROR: Invalid Environment!");
                return;
            }

            // Set Environment so the folder paths are appropriate
            Config config = Config.Instance;
            config.Destination = mCommandLine.Destination;
            config.UpdateUrl = mCommandLine.Url;
            config.ProgramToLaunch = mCommandLine.LaunchProgramOnExit;
            config.ProgramToLaunchParametersEncoded = mCommandLine.ProgramToLaunchParametersEncoded;
            config.InstallationPackage = mCommandLine.InstallationPackage;
            config.Environment = environment.Environment;
            config.AgencyId = mCommandLine.CmdLineAgencyId;

            // A fresh install is chosen only when both the update URL and the package are empty. A
            // package path alone still selects AutoUpdate.
            if (string.IsNullOrEmpty(Config.Instance.UpdateUrl) && string.IsNullOrEmpty(Config.Instance.InstallationPackage))
            {
                Config.Instance.UpdateMode = UpdateMode.Install;
            }
            else
            {
                Config.Instance.UpdateMode = UpdateMode.AutoUpdate;
            }

            var window = new MainWindow();
            window.ShowDialog();
        }

        /// <summary>
        /// Application.Shutdown only queues shutdown on the dispatcher. Environment.Exit(0) then
        /// ends the process at once with exit code 0, so callers never continue past this call.
        /// </summary>
        private static void ShutDown()
        {
            Trace.WriteLine($"------- Shutting down: {DateTime.Now} ---------");
            Current.Shutdown();
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs the import on the UI thread, then exits without opening any window.
        /// </summary>
        private static void ImportVELDATOTools()
        {
            var importer = new VELDATOToolsImporter();
            importer.Import();

            // Exit the program
            Trace.WriteLine("Shutting down...");
            ShutDown();
        }

        /// <summary>
        /// Reads nothing from the command line: it selects ManualUpdate mode with no launch
        /// afterwards and shows MainWindow modally.
        /// </summary>
        private static void StandAloneUpdate()
        {
            var config = Config.Instance;
            config.UpdateMode = UpdateMode.ManualUpdate;
            config.LaunchWhenFinished = false;
            var window = new MainWindow();
            window.ShowDialog();
        }

        /// <summary>
        /// With OptionalInstall, installation happens only when IsHS6Installed returns false. Both
        /// true (already present) and null (invalid environment) skip it, and shutdown follows in
        /// every case.
        /// </summary>
        private void InstallSilent()
        {
            bool install = true;

            if (mCommandLine.OptionalInstall)
            {
                var installed = IsHS6Installed();

                if (installed.GetValueOrDefault())
                {
                    Trace.WriteLine($"HS6 is already installed");
                    install = false;
                }
                else if (installed == null)
                {
                    install = false;
                }
            }

            if (install)
            {
                var cmdLineInstaller = new CmdLineInstaller();
                cmdLineInstaller.Install(mCommandLine);
            }

            ShutDown();
        }

        private void GetCommandLine()
        {
            var cmdLineInstaller = new CmdLineInstaller();
            // The request runs on a thread-pool thread while Wait blocks startup until it
            // finishes. An exception inside it reaches the startup catch wrapped in an
            // AggregateException.
            var task = System.Threading.Tasks.Task.Run(
                // need this because of a request to be sent in an async method.
                () => cmdLineInstaller.GetCommandLine(mCommandLine));
            task.Wait();
            ShutDown();
        }

        /// <summary>
        /// True only when a destination was given and it normalizes to the same string as this
        /// executable's folder. The comparison is ordinal and case-sensitive.
        /// </summary>
        private bool LaunchedFromDestination()
        {
            bool launchedFromDestination = false;
            if (mCommandLine.Destination != null)
            {
                if (Path.GetFullPath(mCommandLine.Destination) == Path.GetFullPath(App.AssemblyDirectory))
                {
                    launchedFromDestination = true;
                }
            }

            return launchedFromDestination;
        }

        private void LaunchFromTempFolder()
        {
            Trace.WriteLine("Launched from destination... launching in temp folder!");
            // Launch from Temp folder to avoid update of this assembly
            var original = AssemblyFilename;
            var temp = Path.Combine(Path.GetTempPath(), Path.GetFileName(original));
            // Overwrites any earlier copy of the same name in the temp folder.
            File.Copy(original, temp, true);
            // The copy gets the same arguments, each quoted again, so it sees the same destination
            // and mode.
            Process.Start(temp, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(i => "\"" + i + "\"")));

            Trace.WriteLine("Shutting down...");
            ShutDown();
        }

        public static string AssemblyDirectory
        {
            get
            {
                // Unescaping turns escapes such as %20 in the code-base URI back into spaces, so
                // the result can be used as a file-system path.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static string AssemblyFilename
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Uri.UnescapeDataString(uri.Path);
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Trace.WriteLine($"Exiting...");
        }
   }
}
