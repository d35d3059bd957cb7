/*
 * Finds running processes whose executable path lies under a given folder, describes them for
 * display, and can ask them to close or kill them. Load must run first, because it fills the
 * process list that Count, KillAll, CloseAll and GetDescriptions all read. File descriptions are
 * cached per path so repeated lookups skip reading version info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;

namespace Updater
{
    class RunningProcessItem
    {
        public Process Process { get; set; }
        public string Description { get; set; }
    }

    class RunningProcesses
    {
        private Dictionary<string, string> FileDescriptions = new Dictionary<string, string>();

        public string GetFileDescription(string path)
        {
            string desc = null;
            // A stored null counts as found too, so a file with no description is read only once.
            if(FileDescriptions.TryGetValue(path, out desc))
            { 
                return desc; 
            }
            desc = FileVersionInfo.GetVersionInfo(path)?.FileDescription;
            FileDescriptions.Add(path, desc);
            return desc;
        }

        private List<RunningProcessItem> Processes;
        public void Load(string path)
        {
            // Cleared first, so a failed query leaves Count at 0 and the other methods doing
            // nothing.
            Processes = null;

            try
            {
                // WMI supplies each process's executable path. The query results are matched to
                // Process objects by id.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                using (var results = searcher.Get())
                {
                    var query = Process.GetProcesses().Join(results.Cast<System.Management.ManagementObject>(),
                        p => p.Id,
                        mo => (int)(uint)mo["ProcessId"],
                        (p, mo) => new { p, mo })
                        .Where(a => a.mo["ExecutablePath"] != null && a.mo["ExecutablePath"].ToString().StartsWith(path, StringComparison.OrdinalIgnoreCase))
                        .Select(a => new RunningProcessItem() { Process = a.p, Description = GetFileDescription(a.mo["ExecutablePath"].ToString()) });

                    // ToList runs the query now, while the searcher and its results are still
                    // open.
                    Processes = query.ToList();
                }
            }
            catch
            {

            }
        }

        public int Count
        {
            get
            {
                if (Processes != null)
                {
                    return Processes.Count;
                }
                return 0;
            }
        }

        public void KillAll()
        {
            if (Processes != null)
            {
                foreach (var i in Processes)
                {
                    try
                    {
                        // Kill throws InvalidOperationException when the process has already
                        // exited.
                        i.Process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It has exited on its own since Load.
                    }
                    // Waits for each process in turn, so this call blocks until all of them have
                    // ended.
                    i.Process.WaitForExit();
                }
            }
        }

        public void CloseAll()
        {
            if (Processes != null)
            {
                foreach (var i in Processes)
                {
                    // This only asks each main window to close. It does not wait, and processes
                    // without a window are unaffected.
                    i.Process.CloseMainWindow();
                }
            }
        }

        public List<string> GetDescriptions()
        {
            List<string> descriptions = new List<string>();
            if (Processes != null)
            {
                Processes.ForEach(i =>
                {
                    // The name is chosen in order: the file description first, then the main
                    // window title, then the process name.
                    string description = i.Process.ProcessName;
                    if (!String.IsNullOrEmpty(i.Description))
                    {
                        description = i.Description;
                    }
                    else if (i.Process.MainWindowHandle != IntPtr.Zero)
                    {
                        // A window title longer than the 100-character buffer is cut off.
                        StringBuilder text = new StringBuilder(100);
                        WindowHelpers.GetWindowText(i.Process.MainWindowHandle, text, 100);
                        description = text.ToString();
                    }

                    descriptions.Add(description);
                });
            }
            return descriptions;
        }

        public string GetDescriptionsAsString()
        {
            StringBuilder sb = new StringBuilder();
            var list = GetDescriptions();
            list.ForEach(i =>
            {
                // Each description becomes one "- name" line.
                sb.AppendLine($"- {i}");
            });
            return sb.ToString();
        }
    }
}
