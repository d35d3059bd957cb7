/*
 * Parses the process command line into read-only settings in one pass, when the object is
 * constructed. Switches that take a value read the next argument through GetStringArgValue, which
 * advances the shared loop index. Problems are added to Errors instead of being thrown, so callers
 * must check Errors after construction. Some switches also have side effects as they are parsed:
 * they attach trace listeners or open a console window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Updater
{
    class CommandLine
    {
        // /u []  URL
        // /d []  Destination
        // /l []  Launch Program On Exit
        // /a []  Launch Program On Exit [Parameters]
        // /p []  Installation Package
        // UPDATE - Do a regular update
        // /import Import 5x tools
        // /env []  Environment short name being updated
        // /getcmdline Retrieve the command line options we may have been spawned from

        public CommandLine()
        {
            // Any exception stops parsing and is reported through Errors. For example, a value
            // switch given as the last argument makes args[++x] go out of range.
            try
            {
                var args = Environment.GetCommandLineArgs();
                // Index 0 is the executable path, so parsing starts at 1.
                for (int x = 1; x < args.Length; x++)
                {
                    var arg = args[x];
                    if (arg == "/u")
                    {
                        Url = GetStringArgValue(args, ref x, arg);
                        Uri uriResult;
                        // Only absolute http or https URLs are accepted. Url is stored even when
                        // the check fails, so callers must also look at Errors.
                        if (!Uri.TryCreate(Url, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                        {
                            Errors.Add("ERROR: Invalid URL. See parameter following /u");
                        }
                    }
                    else if (arg == "/d")
                        Destination = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/l")
                        LaunchProgramOnExit = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/a")
                        ProgramToLaunchParametersEncoded = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/p")
                        InstallationPackage = GetStringArgValue(args, ref x, arg);
                    else if (arg == "UPDATE")
                        StandaloneUpdate = true;
                    else if (arg == "/import")
                        ImportVELDATOTools = true;
                    else if (arg == "/env")
                        EnvironmentShortName = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/getcmdline")
                        GetCmdLine = true;
                    else if (arg == "/ca")
                    {
                        CmdLineAgencyId = GetStringArgValue(args, ref x, arg);
                        // All returns true for an empty string, so an empty value after /ca passes
                        // this digit check.
                        if (!CmdLineAgencyId.All(i => { return char.IsDigit(i); }))
                        {
                            Errors.Add("ERROR: Agency Id contains invalid characters. See parameter following /ca.");
                        }
                    }
                    else if (arg == "/cu")
                        CmdLineUsername = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/cp")
                        CmdLinePassword = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/s")
                        Silent = true;
                    else if (arg == "/wu")
                        WindowsUser = GetStringArgValue(args, ref x, arg);
                    else if (arg == "/ii")
                        AddInstallIcon = true;
                    else if (arg == "/il")
                        InstallOrLaunch = true;
                    else if (arg == "/oi")
                        OptionalInstall = true;
                    else if (arg == "/of")
                    {
                        // File.Create overwrites any existing file. AutoFlush makes each trace
                        // line reach the file right away.
                        var listener = new TextWriterTraceListener(File.Create(GetStringArgValue(args, ref x, arg)));
                        Trace.Listeners.Add(listener);
                        Trace.AutoFlush = true;
                    }
                    else if (arg == "/oc")
                    {
                        // Traces written before this switch is parsed do not appear on the
                        // console.
                        ConsoleWindow.Create();
                        Trace.Listeners.Add(new ConsoleTraceListener());
                    }
                    else if (arg == "/admin")
                    {
                        RunAsAdmin = true;
                    }
                    else
                        Errors.Add($"ERROR: Unknown argument: {arg}");
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message);
                Errors.Add($"ERROR: {e.Message}");
            }
        }

        public string Url { get; }

        public string Destination { get; }

        public string LaunchProgramOnExit { get; set; }

        public string ProgramToLaunchParametersEncoded { get; set; }

        public string InstallationPackage { get; set; }
        public bool StandaloneUpdate { get; set; } = false;
        public bool ImportVELDATOTools { get; set; } = false;
        public bool GetCmdLine { get; set; } = false;

        public string EnvironmentShortName { get; set; } = "";

        public string CmdLineAgencyId { get; set; }
        public string CmdLineUsername { get; set; }
        public string CmdLinePassword { get; set; }
        public string WindowsUser { get; set; }
        public bool Silent { get; set; } = false;
        public bool AddInstallIcon { get; set; } = false;
        public bool InstallOrLaunch { get; set; } = false;
        public bool OptionalInstall { get; set; } = false;
        public bool RunAsAdmin { get; set; } = false;



        /// <summary>
        /// This list collects every parse problem. The constructor reports through it rather than
        /// throwing.
        /// </summary>
        public List<string> Errors = new List<string>();

        /// <summary>
        /// Advances the caller's index through ref so the loop skips the value it consumed.
        /// Surrounding quotes are trimmed. A value starting with "/" is flagged but still returned,
        /// so "/d /s" sets Destination to "/s" and /s is not treated as a switch.
        /// </summary>
        private string GetStringArgValue(string[] args, ref int x, string arg)
        {
            var result = args[++x].Trim('"');
            if (result.StartsWith("/"))
            {
                Errors.Add($"ERROR: Parameter following '{arg}' cannot begin with a '/'.");
            }
            return result;
        }
    }
}
