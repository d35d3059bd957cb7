/*
 * Installs or updates an application folder, either by unzipping a package or by copying the
 * folder the updater runs from, and reports progress, stage text and errors through events. Start
 * runs the whole sequence: get the package, settle the destination, relaunch from a temp copy if
 * the updater runs from the destination, wait for running programs and locked files, then copy or
 * unzip the files. After that it fetches and unzips the extra packages listed in
 * required.packages, creates shortcuts, settings, components and an uninstall registry entry, and
 * cleans up. Config.Instance holds the shared state. Early steps fill Destination,
 * InstallationPackage and the package lists, and later steps read them, so the steps must keep
 * Start's order. LaunchProgram is called separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.IO.Compression;

namespace Updater
{
	using System.Diagnostics;
	using Microsoft.Win32;

	/// <summary>
	/// Drives one install or update run; each run reads and changes the process-wide Config
	/// singleton and the process current directory.
	/// </summary>
	class Installer
    {
        /// <summary>
        /// File name that marks a component installer; matched case-insensitively against copied
        /// files and zip entries.
        /// </summary>
        private const string InstallComponentsExe = "InstallComponents.exe";

        /// <summary>
        /// Set by either copy path when the update carries the component installer, and checked by
        /// Start to decide whether InstallComponents runs.
        /// </summary>
        bool InstallComponentsExistInUpdate = false;
        /// <summary>
        /// If this is set to true while EnsureDestinationProgramsAreClosed is looping, its next
        /// pass kills the programs instead of asking the user; the loop resets it to false when it
        /// finishes.
        /// </summary>
        public bool CloseRunningApplications = false;

        /// <summary>
        /// Win32 INI reader; GetInboxPaths uses it to read AttachInBox entries from an existing
        /// config file into a fixed-size buffer.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string defaultVal, StringBuilder retVal, int size, string filePath);

        protected Config Config => Config.Instance;

        public VELDATOToolsImporter VeldatoToolsImporter { get; set; }

        /// <summary>
        /// All events are raised on the thread that runs Start (InstallComponents runs its part
        /// through the dispatcher), so subscribers that touch UI must account for that.
        /// </summary>
        public event EventHandler<InstallProgress> ProgressChanged;
        public event EventHandler<string> StageChanged;
        public event EventHandler<ErrorDetailEventArgs> Error;
        public event EventHandler Completed;
        public event EventHandler Exit;
        public event EventHandler<bool> ShowForceCloseButton;

        /// <summary>
        /// Runs the install steps in order; any exception that reaches the catch below stops the
        /// run and raises Error instead of Completed, so later steps are skipped.
        /// </summary>
        public void Start()
        {
            try
            {
                Trace.WriteLine($"--------Start: {DateTime.Now}----------");

				// Only the Install and AutoUpdate modes work from a zip; if no existing package
				// path was given, one is downloaded and its path is stored in
				// Config.InstallationPackage.
				if (Config.UpdateMode == UpdateMode.Install || Config.UpdateMode == UpdateMode.AutoUpdate)
				{
					if (string.IsNullOrEmpty(Config.InstallationPackage) || !File.Exists(Config.InstallationPackage))
					{
						DownloadUpdate();
					}
				}
				// Must come before any use of Destination, because a null Destination is replaced
				// here by the agency Program folder.
				NormalizeDestinationFolder();

                var destinationFolderExists = Directory.Exists(Config.Destination); 
                if(destinationFolderExists)
                {
                    // An updater running inside the destination would lock its own files, so a
                    // temp copy is started with the same settings and this instance raises Exit
                    // without installing anything.
                    if (IsRunningFromDestinationFolder())
                    {
                        StartInstallerInTempLocation();
                        SetStage("Exiting Application...");
                        Exit?.Invoke(this, new EventArgs());
                        return;
                    }
                }

				// These steps are skipped on a first install, where no folder exists yet. Both
				// steps block until the programs are gone and no file is locked.
				if (destinationFolderExists)
				{
					SetStage("Checking if CMS is running...");
					EnsureDestinationProgramsAreClosed();
					EnsureDestinationIsNotUse();
				}

                // Copy-based modes write the skip marker before copying; SkipVersion reads
                // version.dat from the destination as it stands before the copy.
                if (Config.UpdateMode == UpdateMode.ManualUpdate || Config.UpdateMode == UpdateMode.InstallFromUpdate)
                {
                    SkipVersion();
                }

				if (Config.UpdateMode == UpdateMode.Install || Config.UpdateMode == UpdateMode.AutoUpdate)
				{
					// Zip-based modes unpack the package; copy-based modes mirror the updater's
					// current directory into the destination.
					UnzipToDestination(Config.InstallationPackage, "Installing Update...");
				}
				else if (Config.UpdateMode == UpdateMode.ManualUpdate || Config.UpdateMode == UpdateMode.InstallFromUpdate)
                {
                    CopyToDestination();
				}

                // DownloadPackages fills Config.RequiredPackages with local file names, and
                // InstallPackages consumes them, so the two must stay in this order.
                DownloadPackages();

                InstallPackages();

				// The per-user shortcut is made only when the all-users install/launch shortcut is
				// not requested, so a machine gets one kind or the other.
				if (Config.UpdateMode == UpdateMode.Install || Config.UpdateMode == UpdateMode.InstallFromUpdate)
				{
					if (!Config.CreateInstallLaunchShortcut)
					{
						CreateShortcut();
					}
				}

				CreateLocalDownloadAndTransferFolders();

				// The flag is set during the copy or unzip above, so this check only works after
				// those steps have run.
				if (InstallComponentsExistInUpdate)
				{
					InstallComponents();
				}

				if (Config.UpdateMode == UpdateMode.Install || Config.UpdateMode == UpdateMode.InstallFromUpdate)
				{
					if (Config.CreateInstallLaunchShortcut)
					{
						CreateInstallLaunchShortcut();
					}
				}

				// First-time installs also get agency folders, config.ini, the agency id and the
				// optional tool migration; plain updates skip these.
				if (Config.UpdateMode == UpdateMode.Install || Config.UpdateMode == UpdateMode.InstallFromUpdate)
				{
					SetStage("Creating Directories...");
					AgencyFolder.CreateDirectories();

					SetStage("Initializing Settings...");
					WriteHawkINI();

					SetSeatKey();

					Migrate5xTools();
				}

				// Registration reads version.dat and the folder size, so it runs after every file
				// has been placed.
				RegisterUninstaller();

				Cleanup();

				Completed?.Invoke(this, new EventArgs());
			}
			catch (Exception ex)
			{
				// The inner exception is preferred, so a wrapper exception's cause is what reaches
				// the Error subscribers.
				Error?.Invoke(this, new ErrorDetailEventArgs("Unable to install update", ex.InnerException ?? ex));
			}
		}

		/// <summary>
		/// Runs only when Config requests migration and the importer reports that something can be
		/// migrated. The importer is kept in the public property after the import.
		/// </summary>
		private void Migrate5xTools()
		{
			if (Config.Migrate5xTools && VELDATOToolsImporter.MigrationAvailable())
			{
				this.SetStage("Migrating 5x Tools...");
				this.VeldatoToolsImporter = new VELDATOToolsImporter();
				this.VeldatoToolsImporter.Import();
			}
		}

        /// <summary>
        /// Creates download and transfer folders under a fixed base folder on drive C and copies
        /// cms.exe there under a new name; a failure is only logged and does not stop the install.
        /// </summary>
        private void CreateLocalDownloadAndTransferFolders()
        {
            try
            {
				string localDownloadAndTransferBaseFolder = "c:\\haw";

				Directory.CreateDirectory(localDownloadAndTransferBaseFolder + "\\download");
				Directory.CreateDirectory(localDownloadAndTransferBaseFolder + "\\transfer");

                File.Copy(Path.Combine(Config.Destination, "cms.exe"), localDownloadAndTransferBaseFolder + "\\LaunchRalnoDex.exe", true);
            }
			catch (Exception ex)
			{
				this.AddLog(ex.Message);
			}
		}

        /// <summary>
        /// Returns the first line of version.dat, or null when the file is empty. A missing file
        /// throws, and each caller's catch then logs the error.
        /// </summary>
        private string GetVersion()
        {
			var lines = File.ReadAllLines(Path.Combine(Config.Destination, "version.dat"));
			var version = lines.FirstOrDefault();

			return version;
		}

        /// <summary>
        /// Writes the NoAutoUpdate marker only if it does not exist yet, so an existing marker and
        /// its SkipVersion value are kept. With version 1.2.3 the file reads "[Update]" followed by
        /// "SkipVersion=1.2.3"; with no version it is written empty.
        /// </summary>
        private void SkipVersion()
        {
            try
            {
                SetStage("Preventing next auto update...");
				var noAutoUpdateFile = Path.Combine(Config.Destination, "RalnoDex.NoAutoUpdate.inc");
				if (!File.Exists(noAutoUpdateFile))
				{
					var version = GetVersion();
					File.WriteAllText(noAutoUpdateFile, !string.IsNullOrEmpty(version) ? "[Update]\r\nSkipVersion=" + version : "");
				}
			}
			catch (Exception ex)
			{
				this.AddLog(ex.Message);
			}
		}

        /// <summary>
        /// Removes temp updater copies left by earlier relaunches. A file that can't be deleted,
        /// such as a copy that is still running, is skipped silently.
        /// </summary>
        private void CleanupRalnoDexUpdaters()
		{
			Trace.WriteLine("Removing... RalnoDexUpdate.*.exe from temp folder...");
			foreach (var file in Directory.GetFiles(Path.GetTempPath(), "RalnoDexUpdate.*.exe"))
			{
				try
				{
					File.Delete(file);
				}
				catch { }
			}
		}

        /// <summary>
        /// Deletes the installation package, whether it was downloaded or supplied, and the
        /// in-progress marker that CopyToDestination writes.
        /// </summary>
        private void Cleanup()
        {
            SetStage("Cleaning up...");

            if (!string.IsNullOrEmpty(Config.InstallationPackage) && File.Exists(Config.InstallationPackage))
            {
                File.Delete(Config.InstallationPackage);
            }

            var updateInProgressFile = Path.Combine(Config.Destination, "RalnoDex.UpdateInProgress.inc");
            if (File.Exists(updateInProgressFile))
            {
                File.Delete(updateInProgressFile);
            }
        }

        /// <summary>
        /// The downloaded path replaces Config.InstallationPackage, so later unzip, extraction and
        /// temp-relaunch steps all use it. A missing or zero-length result throws, which stops
        /// Start.
        /// </summary>
        private void DownloadUpdate()
        {
            SetStage("Downloading update...");

            Downloader dl = new Downloader();
            dl.DownloadProgressChanged += Downloader_DownloadProgressChanged;
            AddLog("Update URL: " + Config.UpdateUrl);

            dl.DownloadFile(Config.UpdateUrl);
            Config.InstallationPackage = dl.DownloadFilePath;
            var info = new FileInfo(Config.InstallationPackage);
            if (!info.Exists || info.Length == 0)
            {
                throw new Exception("Error downloading update. 0 length file.");
            }
        }

        /// <summary>
        /// Shared by the update download and every package download; it forwards total bytes first
        /// and received bytes second as InstallProgress.
        /// </summary>
        private void Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, new InstallProgress((int)e.TotalBytesToReceive, (int)e.BytesReceived));
        }

        /// <summary>
        /// Runs the component installer in status mode and treats exit code 1 as a request for
        /// elevation. The current directory is switched to the destination for the child process
        /// and restored afterwards.
        /// </summary>
        private bool IsInstallComponentsRequired()
        {
            string oldCurrentDir = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Config.Destination;
            // Run the Install Components to determine if any components are out of date or missing instead of parsing the components json ourselves

			var ic = new Process();
			ic.StartInfo = new ProcessStartInfo
			{
				FileName = Config.Destination + "\\"+ InstallComponentsExe,
                Arguments = "/Install /InstallStatus",
			};
            ic.Start();
            // A short pause before HasExited is checked; a process still running after that is
            // waited on until it exits.
            Thread.Sleep(1000);
            if (!ic.HasExited)
			{
				ic.WaitForExit();
			}

			// Re-enables the main window, which InstallComponents disables while an elevated child
			// window is attached to it.
			if (Application.Current.MainWindow != null)
			{
				Application.Current.MainWindow.IsEnabled = true;
			}

			Environment.CurrentDirectory = oldCurrentDir;
            const int RequestingElevation = 1;
			if (ic.ExitCode == RequestingElevation)
			{
                return true;
			}
            else
            {
                return false;
            }
		}

        /// <summary>
        /// Runs only when the component installer exists in the destination. Everything inside runs
        /// on the UI dispatcher because it reads and changes the main window, so the UI thread is
        /// blocked until the status check and the elevated run finish.
        /// </summary>
        private void InstallComponents()
        {
            SetStage("Installing components...");
            
            if (File.Exists(Path.Combine(Config.Destination, InstallComponentsExe)))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if(IsInstallComponentsRequired())
                    {
                        string oldCurrentDir = Environment.CurrentDirectory;
                        Environment.CurrentDirectory = Config.Destination;

                        var ic = new Process();
                        // Verb "runas" needs UseShellExecute true; it starts the installer
                        // elevated, with a consent prompt where one applies.
                        ic.StartInfo = new ProcessStartInfo
                        {
                            FileName = Config.Destination + "\\" + InstallComponentsExe,
                            Arguments = "/Install /NoConfirm",
                            UseShellExecute = true,
                            Verb = "runas",
                        };
                        ic.Start();
                        Thread.Sleep(1000);
                        // If the process is still running after a second, its window is attached
                        // to the main window, which is disabled until the process exits, so the
                        // user works with the component window only.
                        if (!ic.HasExited)
                        {
                            ic.WaitForInputIdle();
                            if (Application.Current.MainWindow != null)
                            {
                                var window = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                                Application.Current.MainWindow.IsEnabled = false;

                                WindowHelpers.SetParent(ic.MainWindowHandle, window);
                                //set window with owner (i.e. my window)
                                WindowHelpers.SetWindowLong(ic.MainWindowHandle, (-8), (uint)(int)window); // child's window -> owner                
                                //make sure it has a caption bar
                                WindowHelpers.SetWindowLong(ic.MainWindowHandle, (-16), 0x90C00000);
                            }

                            ic.WaitForExit();
                        }
                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.IsEnabled = true;
                        }
                        Environment.CurrentDirectory = oldCurrentDir;
                    }
                });
            }
        }

        private void SetStage(string text)
        {
            StageChanged?.Invoke(this, text);
        }

        private void AddLog(string text)
        {
            Config.AddLogLine($"{DateTime.Now} {text}");
        }

        /// <summary>
        /// Copy-based install source is the current directory. The in-progress marker is written
        /// before any file is copied and removed by Cleanup at the end, so an interrupted copy
        /// leaves the marker behind.
        /// </summary>
        private void CopyToDestination()
        {
            SetStage("Installing update...");
			if (!Directory.Exists(Config.Destination))
			{
				Directory.CreateDirectory(Config.Destination);
			}

			AddLog("Source: " + Environment.CurrentDirectory);
            AddLog("Destination: " + Config.Destination);

            var updateInProgressFile = Path.Combine(Config.Destination, "RalnoDex.UpdateInProgress.inc");
            File.WriteAllText(updateInProgressFile, "Update in progress");
			CopyToDestination(Environment.CurrentDirectory, Environment.CurrentDirectory, Config.Destination);
        }

        /// <summary>
        /// Recursively mirrors source into destination and overwrites existing files. baseFolder
        /// only shortens log text: with base C:\Upd, the file C:\Upd\bin\a.dll is logged as
        /// bin\a.dll.
        /// </summary>
        private void CopyToDestination(string baseFolder, string source, string destination)
        {
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

			foreach (string file in Directory.EnumerateFiles(source))
			{
				if (String.Compare(Path.GetFileName(file), InstallComponentsExe, StringComparison.OrdinalIgnoreCase) == 0)
				{
					InstallComponentsExistInUpdate = true;
				}

				AddLog("Copying '" + file.Replace(baseFolder + "\\", "") + "...'");
				string destinationFile = Path.Combine(destination, Path.GetFileName(file));
				// A failed copy is retried once after clearing the target's read-only flag. If the
				// retry also fails, the exception propagates to Start and stops the install.
				try
				{
					File.Copy(file, destinationFile, true);
				}
				catch (Exception)
				{
					FileInfo fi = new FileInfo(destinationFile);
					if (fi.Exists)
					{
						if (fi.IsReadOnly)
						{
							AddLog("Resetting ReadOnly Property '" + file.Replace(baseFolder + "\\", "") + "...'");
							fi.IsReadOnly = false;
						}
					}
					File.Copy(file, destinationFile, true);
				}
			}

            foreach (string folder in Directory.EnumerateDirectories(source))
            {
                CopyToDestination(baseFolder, folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// The temp copy gets a unique name under the system temp folder. Destination, program to
        /// launch, its encoded parameters and the package path are passed as /d, /l, /a and /p, so
        /// the new process repeats this run from outside the destination.
        /// </summary>
        private void StartInstallerInTempLocation()
        {
            SetStage("Copying updater to temp location...");

            CleanupRalnoDexUpdaters();
            Trace.WriteLine("Cleanup complete");

			var tempPathFileName = Path.Combine(Path.GetTempPath(), "RalnoDexUpdate." + Guid.NewGuid().ToString() + ".exe");

            Trace.WriteLine("Prep to extract file...");
            // Extraction from the package is tried first; when it returns null (no package, entry
            // not found or an error), Updater.exe is copied from the current directory instead.
            var exeUpdaterFileName = ExtractFileToTempFolder("Updater.exe", tempPathFileName);

            if (exeUpdaterFileName == null)
            {
                Trace.WriteLine("Copying Updater.exe from Program Folder...");
                var exeSource = Path.Combine(Environment.CurrentDirectory, "Updater.exe");
                exeUpdaterFileName = tempPathFileName;
                File.Copy(exeSource, exeUpdaterFileName, true);
            }

            Trace.WriteLine("Launching " + exeUpdaterFileName + "...");
            var arguments = "/d \"" + Config.Destination + "\" /l \"" + Config.ProgramToLaunch + "\" /a \"" + Config.ProgramToLaunchParametersEncoded + "\" /p \"" + Config.InstallationPackage  + "\"";
            Trace.WriteLine("Launching " + exeUpdaterFileName + " " + arguments + "...");
			Process.Start(exeUpdaterFileName, arguments);
        }

        /// <summary>
        /// Looks up an entry by file name alone, ignoring its folder inside the zip, and extracts
        /// it to destPathFilename or to the temp folder. It returns the extracted path, or null
        /// when the entry is missing or any error occurs; errors also raise Error but are not
        /// rethrown.
        /// </summary>
        private string ExtractFileToTempFolder(string filename, string destPathFilename = null)
        {
			Trace.WriteLine("Getting destination filename...");
			string extractedFilename = destPathFilename ?? Path.Combine(Path.GetTempPath(), filename);
            Trace.WriteLine("extractedFilename: " + extractedFilename);
			try
            {
                Trace.WriteLine("Opening Zip: " + Config.InstallationPackage + "...");
                using (var zipStream = File.Open(Config.InstallationPackage, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
					Trace.WriteLine("Opening Archive...");
					using (var archive = new System.IO.Compression.ZipArchive(zipStream))
                    {
						Trace.WriteLine("Looking for " + filename + "...");
						var entry = archive.Entries.FirstOrDefault(i => String.Compare(i.Name, filename, StringComparison.OrdinalIgnoreCase) == 0);
                        if (entry != null)
                        {
							Trace.WriteLine("Extracting " + filename + " to " + extractedFilename);
							entry.ExtractToFile(extractedFilename, true);
                        }
                        else
                        {
							Trace.WriteLine(filename + " not found in Zip");
							extractedFilename = null;
                        }
                    }
				}
			}
			catch (Exception ex)
			{
                Trace.WriteLine("Unable to extract installer from update.");
                Trace.WriteLine(ex.Message);
				Error?.Invoke(this, new ErrorDetailEventArgs("Unable to extract installer from update.", ex));
				extractedFilename = null;
            }
            return extractedFilename;
        }

        /// <summary>
        /// Compares locations by file presence rather than by path text, so different spellings of
        /// the same folder still match. A failed write is rethrown with the message, and Start's
        /// catch turns it into an Error event.
        /// </summary>
        private bool IsRunningFromDestinationFolder()
        {
            // Create a file in the destination folder. Then check if the file exists in the current folder.
            bool ret = false;
			try
			{
				Trace.WriteLine("Destination Directory: " + Config.Destination);
				var path = Path.Combine(Config.Destination, "Folder.Test");
				var testData = "RalnoDex Update - Folder Test";
				File.WriteAllText(path, testData);
                Trace.WriteLine("Current Directory: " + Environment.CurrentDirectory);
				ret = File.Exists(Path.Combine(Environment.CurrentDirectory, "Folder.Test"));
				File.Delete(path);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw new Exception("Error writing to destination path. " + ex.Message);
			}
            return ret;
        }

        /// <summary>
        /// Does nothing unless LaunchWhenFinished is set. The stored parameters are Base64-encoded
        /// UTF-8 text; they are decoded and " /FromUpdate" is appended, and with no parameters only
        /// that switch is passed.
        /// </summary>
        public void LaunchProgram()
        {
            if(Config.LaunchWhenFinished)
            {
				SetStage("Launching application...");

                Process process = null;
                var launchProgram = Config.ProgramToLaunch ?? Path.Combine(Config.Destination, "RalnoDexCMS.exe");
				if (Config.ProgramToLaunchParametersEncoded != null)
                {
                    var startProgramParameters = Encoding.UTF8.GetString(Convert.FromBase64String(Config.ProgramToLaunchParametersEncoded));
                    process = Process.Start(launchProgram, startProgramParameters + " /FromUpdate");
                }
                else
                {
                    process = Process.Start(launchProgram, " /FromUpdate");
                }

                // Waits until the started program can take input, then brings its main window to
                // the front if it has one.
                process.WaitForInputIdle();
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    WindowHelpers.SetForegroundWindow(process.MainWindowHandle);
                }
            }
		}

        private void NormalizeDestinationFolder()
        {
            SetStage("Preparing to install update...");

            Config.Destination = Config.Destination ?? AgencyFolder.Get("Program");
        }

        /// <summary>
        /// Polls until no program is found in the destination. On the first pass without force it
        /// asks all programs to close once. Later passes show the list of open programs, updating
        /// it only when the text changes, plus the force-close button, and wait 3 seconds between
        /// checks. In force mode each pass kills the programs and checks again without waiting.
        /// </summary>
        private void EnsureDestinationProgramsAreClosed()
        {
            var runningProcesses = new RunningProcesses();
            string oldText = null;
            var close = true;

            while (true)
            {
                runningProcesses.Load(Config.Destination);
                if (runningProcesses.Count == 0)
                {
                    break;
                }

                if(CloseRunningApplications)
                {
                    runningProcesses.KillAll();
				}
                else
                {
                    if (close)
                    {
                        close = false;
                        runningProcesses.CloseAll();
                    }
                    else
                    {
                        var text = runningProcesses.GetDescriptionsAsString();
                        if (oldText != text)
                        {
                            oldText = text;

                            SetStage("Please close the following applications:\n" + text);
                            ShowForceCloseButton.Invoke(this, true);
                        }
                    }
					Thread.Sleep(3000);
                }
			}
			ShowForceCloseButton.Invoke(this, false);
			CloseRunningApplications = false;
		}

        private void EnsureDestinationIsNotUse()
        {
            EnsureDestinationIsNotUse(Config.Destination);
        }

        /// <summary>
        /// Tries to open every file under path exclusively, in parallel. The first failure stops
        /// the loop and reports true. Any open failure counts, including denied access, and an
        /// empty folder gives false.
        /// </summary>
        private bool AreFilesInuse(string path)
        {
			var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories);

			var filesInUse = false;
			Parallel.ForEach(files, (file, state) =>
			{
				try
				{
					File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None).Close();
				}
				catch
				{
					state.Stop();
					filesInUse = true;
				}
			});
            return filesInUse;
		}

		/// <summary>
		/// Blocks with no time limit, rechecking every 3 seconds until no file is locked. The
		/// prompt is set only once.
		/// </summary>
		private void EnsureDestinationIsNotUse(string path)
		{
			bool showStage = true;

			while (true)
			{
				if (!AreFilesInuse(path))
				{
					break;
				}

				if (showStage)
				{
					SetStage("Please close RalnoDex prior to updating.");
                    showStage = false;
				}

				Thread.Sleep(3000);
			}
		}

		/// <summary>
		/// Extracts every entry of the zip into Destination and reports one progress step per
		/// entry. Each entry's resolved path must stay under the destination, or the whole install
		/// stops.
		/// </summary>
		private void UnzipToDestination(string filename, string stageDescription)
        {
            SetStage(stageDescription);

			AddLog("Source: " + filename);
            AddLog("Destination: " + Config.Destination);

            Progress<ZipProgress> progress = new Progress<ZipProgress>();
            progress.ProgressChanged += ZipProgress_ProgressChanged;

			using (var zipStream = File.Open(filename, FileMode.Open))
			{
				using (var archive = new System.IO.Compression.ZipArchive(zipStream))
				{
					var totalEntries = archive.Entries.Count;
                    var processedEntries = 0;
					// The trailing separator stops sibling folders from passing the prefix test:
					// with C:\App as root, C:\AppOther\x.dll does not start with C:\App\ and is
					// rejected, and so is ..\x.dll, which resolves to C:\x.dll.
					var destinationRoot = Path.GetFullPath(Config.Destination);
					if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						destinationRoot += Path.DirectorySeparatorChar;
					}
					foreach (var entry in archive.Entries)
                    {
						var entryPath = Path.GetFullPath(Path.Combine(Config.Destination, entry.FullName));
						if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
						{
							throw new InvalidDataException("Package entry '" + entry.FullName + "' is outside of the destination folder.");
						}

                        if (String.Compare(entry.Name, InstallComponentsExe, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            InstallComponentsExistInUpdate = true;
                        }

						// Two attempts per entry. After the first failure the target is deleted,
						// or, if deleting fails, its permissions are reset before the retry. A
						// second failure is rethrown to Start.
						for (int i = 0; i < 2; i++)
						{
							var fullName = Path.Combine(Config.Destination, entry.FullName);
							fullName = fullName.Replace("/", "\\");
							try
							{
								// Zip entries ending in a slash are folders; after the slash is
								// converted, they are created instead of extracted.
								if (fullName.EndsWith("\\"))
								{
									if (!Directory.Exists(fullName))
									{
										Directory.CreateDirectory(fullName);
									}
								}
								else
								{
									if (File.Exists(fullName) && (File.GetAttributes(fullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
									{
										AddLog("Clearing ReadOnly Attribute... " + entry.FullName);
										File.SetAttributes(fullName, FileAttributes.Normal);
									}
									var path = Path.GetDirectoryName(fullName);
									if (!Directory.Exists(path))
									{
										Directory.CreateDirectory(path);
									}

									AddLog("Unzipping File... " + entry.FullName);
									entry.ExtractToFile(fullName, true);
								}

								// Progress is reported before the counter increases, so the first
								// entry reports 0 of the total and the last reports total minus 1.
								ProgressChanged?.Invoke(this, new InstallProgress(totalEntries, processedEntries));
								processedEntries++;
								break; // Break for loop
							}
							catch
							{
								if (i == 0)
								{
									try
									{
										File.Delete(fullName);
									}
									catch (Exception)
									{
										TryResetFilePermissions(entry, fullName);
									}
								}
								else
								{
									throw;
								}
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Grants the current user full control on the target file. Any failure is ignored, and the
        /// caller's retry shows whether the change helped.
        /// </summary>
        private void TryResetFilePermissions(System.IO.Compression.ZipArchiveEntry entry, string destinationFileName)
        {
            try
            {
				AddLog("Changing File Permissions... " + entry.FullName);
				var fileSecurity = File.GetAccessControl(destinationFileName);
				fileSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
				File.SetAccessControl(destinationFileName, fileSecurity);
			}
			catch { }
		}

		/// <summary>
		/// Checks the process token for the Administrators role. Under UAC a non-elevated process
		/// normally gets false even for an administrator account.
		/// </summary>
		public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Needs the request flag, administrator rights and an agency id. The updater from the
        /// destination is copied as Install.exe into a folder under Program Files (x86), and an
        /// all-users desktop icon points to it. Failures raise Error, but Start goes on.
        /// </summary>
        void CreateInstallLaunchShortcut()
        {
            try
            {
				if (Config.CreateInstallLaunchShortcut && IsAdministrator() && !String.IsNullOrEmpty(Config.AgencyId))
				{
					var installingUpdaterFileName = Path.Combine(Config.Destination, "Updater.exe");
					var allUsersShortcutsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "RalnoDex");

					Directory.CreateDirectory(allUsersShortcutsFolder);
					var persistedUpdaterFileName = Path.Combine(allUsersShortcutsFolder, "Install.exe");
					File.Copy(installingUpdaterFileName, persistedUpdaterFileName, true);

					SetStage("Creating install/launch shortcut...");
					var info = Constants.GetEnvironment();
					// Production passes only /il and /ca with the agency id; other environments
					// add /env with the environment's short name.
					var arguments = Config.Environment == HSEnvironment.Production ? $"/il /ca {Config.AgencyId}" : $"/il /ca {Config.AgencyId} /env {info.ShortName}";
					ShortCut.CreateAllUsersDesktopIcon("RalnoDex6", persistedUpdaterFileName, arguments, "RalnoDex Insurance Platform");
				}
			}
			catch (Exception ex)
			{
				Error?.Invoke(this, new ErrorDetailEventArgs("Unable to add install shortcut to all users desktop", ex.InnerException ?? ex));
			}
		}

		/// <summary>
		/// Production uses one fixed shortcut name. Other environments name it from the agency id
		/// and the enum name, for example agency 1234 in an environment named X gives 1234-X, so
		/// several environments can coexist.
		/// </summary>
		private void CreateShortcut()
        {
			if (Config.CreateShortcut)
            {
                SetStage("Creating shortcut...");
                if (Config.Environment == HSEnvironment.Production)
                {
                    ShortCut.CreateDesktopIcon("RalnoDex6", Path.Combine(Config.Destination, "RalnoDexCMS.exe"), "", "RalnoDex Insurance Platform");
                    ShortCut.CreateStartPageIcon("RalnoDex6", Path.Combine(Config.Destination, "RalnoDexCMS.exe"), "", "RalnoDex Insurance Platform");
                }
                else
                {
                    ShortCut.CreateDesktopIcon($"{Config.AgencyId}-{Config.Environment.ToString()}", Path.Combine(Config.Destination, "RalnoDexCMS.exe"), "", "RalnoDex Insurance Platform");
                    ShortCut.CreateStartPageIcon($"{Config.AgencyId}-{Config.Environment.ToString()}", Path.Combine(Config.Destination, "RalnoDexCMS.exe"), "", "RalnoDex Insurance Platform");
                }
            }
        }

        /// <summary>
        /// Logs the current item and forwards total and processed counts as InstallProgress.
        /// </summary>
        private void ZipProgress_ProgressChanged(object sender, ZipProgress e)
        {
			AddLog("Unzipping File... " + e.CurrentItem);
			ProgressChanged?.Invoke(this, new InstallProgress(e.Total,e.Processed));
        }

        /// <summary>
        /// The package list comes from required.packages inside the installation package, or, when
        /// no package is set, from the current directory. With no list, no package is downloaded
        /// and Config.RequiredPackages keeps its earlier value.
        /// </summary>
        private void DownloadPackages()
        {
            SetStage("Extracting Required Packages Config...");

			string localRequiredPackageFileName = null;
			if (!string.IsNullOrEmpty(Config.InstallationPackage))
			{
				localRequiredPackageFileName = ExtractFileToTempFolder("required.packages");
            }
            else
            {
                localRequiredPackageFileName = @".\required.packages";
				if(!File.Exists(localRequiredPackageFileName))
                {
                    localRequiredPackageFileName = null;
                }
            }

			if (localRequiredPackageFileName != null)
			{
				Config.RequiredPackages = UpdatePackages.Load(localRequiredPackageFileName);
				Config.InstalledPackages = UpdatePackages.Load(Path.Combine(Config.Destination, "installed.packages"));

				SetStage("Counting Required Packages...");
				// Only packages that differ from installed.packages in the destination are counted
				// and downloaded; each download's local path is stored on the package for
				// InstallPackages.
				var total = UpdatePackages.GetDifferenceCount(Config.RequiredPackages, Config.InstalledPackages);
				var count = 0;

				SetStage("Downloading Packages...");
				UpdatePackages.ForEachDifference(Config.RequiredPackages, Config.InstalledPackages, requiredPackage =>
				{
					SetStage($" Downloading Package {++count} of {total}: {requiredPackage.Description}...");

					Downloader dl = new Downloader();
					dl.DownloadProgressChanged += Downloader_DownloadProgressChanged;
					dl.DownloadFile(requiredPackage.URL);
					requiredPackage.LocalFilename = dl.DownloadFilePath;
				});
			}
		}

		/// <summary>
		/// Packages without a local file name were not downloaded and are skipped. Each installed
		/// package's download is deleted and its entry updated, and the installed list is saved
		/// once at the end.
		/// </summary>
		private void InstallPackages()
		{
			SetStage("Installing Packages...");

			if (Config.RequiredPackages != null)
			{
				foreach (var requiredPackage in Config.RequiredPackages.Packages.Where(i => i.LocalFilename != null))
				{
					UnzipToDestination(requiredPackage.LocalFilename, $" Installing {requiredPackage.Description}...");
					File.Delete(requiredPackage.LocalFilename);
					Config.InstalledPackages.Update(requiredPackage);
				}
				Config.InstalledPackages.Save();
			}
		}

		/// <summary>
		/// Reads up to five AttachInBox[1..5] folders from the config file named in the registry
		/// under the agency id padded to 8 digits (1234 becomes 00001234; an id that doesn't parse
		/// becomes 00000000). Only folders that exist are kept. If none are left or anything fails,
		/// the default inbox is created and returned alone.
		/// </summary>
		private string[] GetInboxPaths()
		{
			try
			{
				long.TryParse(Config.AgencyId, out var agencyId);
				var configFile = Registry.GetValue($"HKEY_CURRENT_USER\\SOFTWARE\\RalnoDex\\RalnoDex CMS\\Launch\\{agencyId:D8}\\V5", "ConfigFile", string.Empty) as string;
				if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
				{
					var attachInBoxFolders = new List<string>();
					for (int inbox = 1; inbox <= 5; inbox++)
					{
						var stringBuilder = new StringBuilder(512);
						GetPrivateProfileString("Attach", $"AttachInBox[{inbox}]", "", stringBuilder, stringBuilder.Capacity, configFile);
						var folder = stringBuilder.ToString();
						if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
						{
							attachInBoxFolders.Add(folder);
						}
					}
					if (attachInBoxFolders.Any())
					{
						return attachInBoxFolders.ToArray();
					}
				}
			}
			catch { }

			var defaultInboxFolder = AgencyFolder.DefaultInbox;
			try
			{
				if(!Directory.Exists(defaultInboxFolder))
				{
					Directory.CreateDirectory(defaultInboxFolder);
				}
			}
			catch { }
			return new[] { defaultInboxFolder };
		}

		/// <summary>
		/// GetInboxPaths runs before config.ini is written, so earlier inbox settings can carry
		/// over; folders are numbered from 1, so two folders give AttachInBox[1] and
		/// AttachInBox[2].
		/// </summary>
		private void WriteHawkINI()
        {
			var sb = new StringBuilder();
			sb.AppendLine("[Settings]");
            sb.AppendLine("sDir_Haw=" + AgencyFolder.Haw);
			sb.AppendLine("sDir_Client=" + AgencyFolder.Client);
			sb.AppendLine("sDir_Rater=" + AgencyFolder.Rater);
			sb.AppendLine("[Attach]");
			var inboxFolders = GetInboxPaths();
			for (int i = 0; i < inboxFolders.Length; i++)
			{
				sb.AppendLine($"AttachInBox[{i + 1}]={inboxFolders[i]}");
			}

			File.WriteAllText(AgencyFolder.Get("config.ini"), sb.ToString());

            if (Config.Environment != HSEnvironment.Production)
            {
                // DO this for SF and Test instances.
                var sq = new StringBuilder();
                sq.AppendLine("[Filenames]");
                var info = Constants.GetEnvironment();
                sq.AppendLine($"CmsConfigEnvironment = " + info?.ShortName);
                File.WriteAllText(Path.Combine(AgencyFolder.Client, "RalnoDex.TestConfigFiles.inc"), sq.ToString());
            }
        }

        /// <summary>
        /// Sets the agency id only when Config.AgencyId parses as a long; otherwise nothing is set.
        /// </summary>
        private void SetSeatKey()
        {
            AgencyId NewAgencyId = new AgencyId();
            if (long.TryParse(Config.AgencyId, out var agencyId))
            {
                NewAgencyId.Set(agencyId);
            }
        }

        /// <summary>
        /// Sums the sizes of all files below path. Aggregate without a seed needs at least one
        /// file, so an empty folder throws, and RegisterUninstaller's catch then logs it instead of
        /// writing the key.
        /// </summary>
        private long CalculateTotalFolderSize(string path)
        {

            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Select(file => new FileInfo(file).Length)
                .Aggregate((a, b) => a + b);
        }

        /// <summary>
        /// Deletes every per-user uninstall entry whose InstallLocation equals uninstallDir,
        /// ignoring case, so re-registering under another name leaves no duplicate. The subkey
        /// handle is closed before the delete.
        /// </summary>
        private void UnregisterUninstaller(string uninstallDir)
        {
			try
			{
				string registry_key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registry_key, true))
				{
					string[] subKeys = key.GetSubKeyNames();
					foreach (var subKey in subKeys)
					{
						bool deleteKey = false;
						using (var uninstallKey = key.OpenSubKey(subKey))
						{
							if (string.Compare(uninstallKey.GetValue("InstallLocation") as string, uninstallDir, true) == 0)
							{
								deleteKey = true;
							}
						}
						if (deleteKey)
						{
							key.DeleteSubKey(subKey);
						}
					}
				}
			}
			catch (Exception ex)
			{
				AddLog(ex.Message);
			}
		}

		/// <summary>
		/// Writes a per-user uninstall entry; errors, including a version.dat line that
		/// System.Version can't parse, are only logged.
		/// </summary>
		private void RegisterUninstaller()
        {
			try
			{
				SetStage("Registering Uninstaller...");

				var uninstallDir = Config.Instance.Destination;
                // When config.ini sits in the destination's parent, that parent becomes the
                // registered location; for example C:\Agency\Program becomes C:\Agency.
                if (File.Exists(Config.Instance.Destination + "\\..\\config.ini"))
                {
                    uninstallDir = Path.GetDirectoryName(uninstallDir);
                }

                // A folder name containing a dash gets its own entry name built from that name;
                // any other name falls back to the fixed entry name.
                var uninstallInstanceName = Path.GetFileName(uninstallDir).Contains("-") ? "RalnoDex " + Path.GetFileName(uninstallDir) : "RalnoDex6";
				UnregisterUninstaller(uninstallDir);

				string registry_key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + uninstallInstanceName;
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registry_key))
				{
					var versionString = GetVersion();
					System.Version v = new System.Version(versionString);
					key.SetValue("DisplayName", uninstallInstanceName);
					key.SetValue("DisplayIcon", Config.Instance.Destination + "\\Uninstall.exe");
					key.SetValue("Publisher", "RalnoDex");
					key.SetValue("DisplayVersion", versionString);
					key.SetValue("ProductVersion", $"{v.Major}.{v.Minor}");
					key.SetValue("VersionMinor", v.Minor);
					key.SetValue("VersionMajor", v.Major);
					key.SetValue("HelpLink", "https://ralnodex.example");
					key.SetValue("InstallDate", DateTime.Now.ToShortDateString());
					key.SetValue("URLInfoAbout", "https://ralnodex.example");
					key.SetValue("InstallLocation", uninstallDir);
					// EstimatedSize is in kilobytes: 52,428,800 bytes / 1024 = 51200.
					key.SetValue("EstimatedSize", (int)(CalculateTotalFolderSize(uninstallDir) / 1024));
					key.SetValue("UninstallString", Config.Instance.Destination + "\\Uninstall.exe /p:"+ uninstallDir);
				}
			}
			catch (Exception ex)
			{
				AddLog(ex.Message);
			}
        }
    }
}
