using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Updater
{
    class CmdLineInstaller
    {
        public async Task GetCommandLine(CommandLine commandLine)
        {
            ConsoleWindow.Create();

            Trace.WriteLine("Getting Environment...");

            EnvironmentInfo env = Constants.GetEnvironment(commandLine.EnvironmentShortName);

            if (env == null)
            {
                Console.WriteLine("ERROR: Invalid Environment!");
                return;
            }

            Config.Instance.AuthenticateUrl = env.AuthenticateUrl;
            Config.Instance.LogoutUrl = env.LogoutUrl;
            Config.Instance.Environment = env.Environment;
            Trace.WriteLine("Environment: " + env.Description);

            if (string.IsNullOrWhiteSpace(commandLine.CmdLineAgencyId))
            {
                Console.WriteLine("ERROR: Missing Command Line: /ca (AgencyId)");
                return;
            }
            if (string.IsNullOrWhiteSpace(commandLine.CmdLineUsername))
            {
                Console.WriteLine("ERROR: Missing Command Line: /cu (Username)");
                return;
            }
            if (string.IsNullOrWhiteSpace(commandLine.CmdLinePassword))
            {
                Console.WriteLine("ERROR: Missing Command Line: /cp (Password)");
                return;
            }

            Trace.WriteLine("Validating Credentials...");

            var result = await UpdaterApi.ValidateCredentials(commandLine.CmdLineAgencyId, commandLine.CmdLineUsername, commandLine.CmdLinePassword);
            if (!result.success)
            {
                Console.WriteLine("ERROR: Invalid Credentials!");
                return;
            }

            var envArgument = string.Empty;

            if (!string.IsNullOrEmpty(env.ShortName))
                envArgument = $"/env {env.ShortName}";

            var defaultColor = Console.ForegroundColor;
            var defaultBkColor = Console.BackgroundColor;

            WriteLine("NOTE: The following command lines should be used only temporarily as the Update URL may " +
                      "change. Refer to documentation as how they should be used.");
            WriteLine();

            WriteHeader("1. Silent Installation of RalnoDex Components");
            WriteCmdLine($"{AppDomain.CurrentDomain.FriendlyName} /s /u {Config.Instance.UpdateUrl} {envArgument}" +
                         $" /ca {commandLine.CmdLineAgencyId}");
            WriteLine();

            WriteHeader("2. Silent Installation of VALROLIX");
            WriteCmdLine($"{AppDomain.CurrentDomain.FriendlyName} /s /u {Config.Instance.UpdateUrl} {envArgument}" +
                         $" /ca {commandLine.CmdLineAgencyId} /oi");
            WriteLine();

            WriteHeader("3. User's Desktop Icon (VALROLIX Only)");
            WriteCmdLine($"(path)\\{AppDomain.CurrentDomain.FriendlyName} /il {envArgument} /ca {commandLine.CmdLineAgencyId}");
            WriteLine();

            WriteHeader("4. All Users Desktop Icon (VALROLIX and Components Installation)");
            WriteCmdLine($"{AppDomain.CurrentDomain.FriendlyName} /s /u {Config.Instance.UpdateUrl} {envArgument}" +
                         $" /ca {commandLine.CmdLineAgencyId} /ii");
            WriteLine();

            WriteHeader("5. Silent Installation of VALROLIX and Components using Windows Username");
            WriteCmdLine($"{AppDomain.CurrentDomain.FriendlyName} /s /u {Config.Instance.UpdateUrl} {envArgument}" +
                         $" /ca {commandLine.CmdLineAgencyId} /wu (Windows Username)");
            WriteLine();

            void WriteLine(string line = null)
            {
                Console.WriteLine(line);
            }

            void WriteHeader(string header)
            {
                Console.ForegroundColor = defaultBkColor;
                Console.BackgroundColor = defaultColor;
                Console.WriteLine(header);
                Console.ForegroundColor = defaultColor;
                Console.BackgroundColor = defaultBkColor;
            }

            void WriteCmdLine(string cmdLine)
            {
                Console.ForegroundColor = ConsoleColor.Blue;
                Console.WriteLine(cmdLine);
                Console.ForegroundColor = defaultColor;
            }
        }
        public static bool IsAdministrator()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public void Install(CommandLine commandLine)
        {
            try
            {
                Trace.WriteLine("Getting Environment...");

                EnvironmentInfo env = Constants.GetEnvironment(commandLine.EnvironmentShortName);

                if (env == null)
                {
                    Trace.WriteLine("ERROR: Invalid Environment!");
                    return;
                }

                if (string.IsNullOrEmpty(commandLine.CmdLineAgencyId))
                {
                    Trace.WriteLine("ERROR: Requires \"/ca (agencyId)\" in the command line");
                    return;
                }
                
                if (commandLine.AddInstallIcon && !IsAdministrator())
                {
                    Trace.WriteLine("ERROR: Must be run as administrator!");
                    return;
                }

                Config config = Config.Instance;

                config.Environment = env.Environment;
                config.AgencyId = commandLine.CmdLineAgencyId;
                config.Destination = commandLine.Destination;
                config.UpdateUrl = commandLine.Url;
                config.ProgramToLaunch = commandLine.LaunchProgramOnExit;
                config.ProgramToLaunchParametersEncoded = commandLine.ProgramToLaunchParametersEncoded;
                config.InstallationPackage = commandLine.InstallationPackage;
                config.CreateInstallLaunchShortcut = commandLine.AddInstallIcon;
                config.UpdateMode = UpdateMode.Install;
                config.CreateShortcut = true;

                if (!string.IsNullOrEmpty(commandLine.WindowsUser))
                {
                    AssignUserFolders(commandLine.WindowsUser);

                    if (string.IsNullOrWhiteSpace(config.LocalAppData) || !Directory.Exists(config.LocalAppData))
                    {
                        Trace.WriteLine($"ERROR: Cannot retrieve localappdata folder for '{commandLine.WindowsUser}'!");
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(config.DesktopFolder) || !Directory.Exists(config.DesktopFolder))
                    {
                        Trace.WriteLine($"ERROR: Cannot retrieve desktop folder for '{commandLine.WindowsUser}'!");
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(config.StartPageFolder) || !Directory.Exists(config.StartPageFolder))
                    {
                        Trace.WriteLine($"ERROR: Cannot retrieve Start Page folder for '{commandLine.WindowsUser}'!");
                        return;
                    }
                }

                var installer = new Installer();

                installer.ProgressChanged += delegate (object sender, InstallProgress e) { };

                installer.StageChanged += delegate (object sender, string stage) { Trace.WriteLine(stage); };

                installer.Error += (sender, e) => { Trace.WriteLine("ERROR: " + e.Description); };

                installer.ShowForceCloseButton += delegate (object sender, bool e) { };

                //get files
                installer.Start();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: " + ex.Message);
            }
        }


        void AssignUserFolders(string windowsUser)
        {
            Config config = Config.Instance;

            config.LocalAppData = "";
            config.DesktopFolder = "";
            config.StartPageFolder = "";

            var sid = (SecurityIdentifier)new NTAccount(windowsUser).Translate(typeof(SecurityIdentifier));
            if (sid != null)
            {
                string profileParentfolder = null;

                //get the userprofile folder
                string profileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(profileListKey))
                {
                    if (key != null)
                    {
                        using (RegistryKey key2 = key.OpenSubKey(sid.ToString()))
                        {
                            if (key2 != null)
                            {
                                object val = key2.GetValue("ProfileImagePath");
                                if (val != null)
                                    profileParentfolder = val.ToString();
                            }
                        }
                    }
                }

                if (profileParentfolder != null)
                {
                    //https://en.wikipedia.org/wiki/Special_folder
                    //this key is populated when a user logs in
                    string userShellFoldersKey = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
                    using (RegistryKey key3 = Registry.Users.OpenSubKey(userShellFoldersKey))
                    {
                        if (key3 != null)
                        {
                            GetUserFoldersFromRegistry(profileParentfolder, key3);
                        }
                    }

                    //this key is populated when a user logs in
                    if (string.IsNullOrEmpty(config.LocalAppData))
                    {
                        userShellFoldersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
                        using (RegistryKey key3 = Registry.CurrentUser.OpenSubKey(userShellFoldersKey))
                        {
                            if (key3 != null)
                            {
                                GetUserFoldersFromRegistry(profileParentfolder, key3);
                            }
                        }
                    }
                }
            }
        }

        static void GetUserFoldersFromRegistry(string userProfile, RegistryKey key)
        {
            Config config = Config.Instance;

            //local app data
            object val = key.GetValue("Local AppData", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            
            if (val != null)
            {
                string str = val.ToString();
                str = str.Replace(@"%USERPROFILE%", userProfile);
                config.LocalAppData = System.Environment.ExpandEnvironmentVariables(str);
            }

            var val2 = key.GetValue("Desktop", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (val2 != null)
            {
                string str = val2.ToString();
                str = str.Replace(@"%USERPROFILE%", userProfile);
                config.DesktopFolder = System.Environment.ExpandEnvironmentVariables(str);
            }

            var val3 = key.GetValue("Programs", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (val3 != null)
            {
                string str = val3.ToString();
                str = str.Replace(@"%USERPROFILE%", userProfile);
                config.StartPageFolder = System.Environment.ExpandEnvironmentVariables(str);
            }
        }
    }
}
