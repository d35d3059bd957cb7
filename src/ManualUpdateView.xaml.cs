/*
 * Lets the user pick an existing installation folder to update, or the new-installation entry, in
 * an editable combo box. The list starts with the last launch location from the registry, then
 * each Program subfolder of digit-named folders under the local application data folder, then the
 * new-installation entry. Typing a path that ends in a backslash, or one no entry starts with,
 * replaces the suggestions with subdirectories read from disk. The Update button writes the choice
 * into Config and raises OnUpdate with whether it is a new installation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;

namespace Updater
{
    /// <summary>
    /// Interaction logic for ManualUpdateView.xaml
    /// </summary>
    public partial class ManualUpdateView : UserControl
    {
        /// <summary>
        /// Sentinel shown as the last list entry; UpdateButton_Click compares the combo text
        /// against it.
        /// </summary>
        private const string NewInstallation = "<New Installation>";
        /// <summary>
        /// Cached registry value. It stays null when the value is missing, and the registry is then
        /// read again on the next access.
        /// </summary>
        private string _LastLaunchLocation = null;
        /// <summary>
        /// Rebuilt as a new list rather than cleared, so each rebuild must be reassigned to
        /// FolderCB.ItemsSource before it shows.
        /// </summary>
        private List<string> Folders = new List<string>();
        public ManualUpdateView()
        {
            InitializeComponent();

            Loaded += ManualUpdateView_Loaded;
        }

        private void ManualUpdateView_Loaded(object sender, RoutedEventArgs e)
        {
            ResetFolders();
            FolderCB.ItemsSource = Folders;
            FolderCB.SelectedValue = LastLaunchLocation;
        }

        private void ResetFolders()
        {
            Folders = new List<string>();

            if (!string.IsNullOrEmpty(LastLaunchLocation))
                Folders.Add(LastLaunchLocation);

            var programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoDex");
            if (Directory.Exists(programData))
            {
                foreach (var dir in Directory.EnumerateDirectories(programData))
                {
                    // For example, a folder named 00001234 is kept and one named Logs is skipped.
                    if (Path.GetFileName(dir).Take(1).All(i => char.IsDigit(i))) // Only agency folders (starting with a digit)
                    {
                        var program = Path.Combine(dir, "Program");
                        // The last launch location is already first in the list, so it is not
                        // added twice; the test is exact string equality.
                        if (program != LastLaunchLocation)
                        {
                            if (Directory.Exists(program))
                                Folders.Add(program);
                        }
                    }
                }
            }

            Folders.Add(NewInstallation);
        }

        public string LastLaunchLocation
        {
            get
            {
                if (_LastLaunchLocation == null)
                    _LastLaunchLocation = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\RalnoDex\RalnoDex CMS\Launch", "Path", null) as string;

                return _LastLaunchLocation;
            }
        }
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    var path = folderBrowserDialog.SelectedPath;
                    // A browsed folder replaces all suggestions, including the new-installation
                    // entry.
                    Folders = new List<string>();
                    Folders.Add(path);
                    FolderCB.ItemsSource = Folders;
                    FolderCB.Text = path;
                }
            }
        }

        public event EventHandler<bool> OnUpdate;

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            bool newInstall = false;
            // The new-installation entry clears Destination. Any other text must be a folder
            // holding the program executable, or a message is shown and OnUpdate is not raised.
            if (FolderCB.Text == NewInstallation)
            {
                Config.Instance.UpdateMode = UpdateMode.InstallFromUpdate;
                newInstall = true;
                Config.Instance.Destination = null;
            }
            else
            {
                if (!File.Exists(Path.Combine(FolderCB.Text, "RalnoDexCMS.exe")))
                {
                    Message.Content = $"RalnoDex is not installed at this location.";
                    return;
                }
                Config.Instance.Destination = FolderCB.Text;
            }

            OnUpdate(sender, newInstall);
        }

        private void Folder_TextChanged(object sender, TextChangedEventArgs e)
        {
            Message.Content = "";
            var path = FolderCB.Text;

            // An existing path ending in a backslash lists its subdirectories, e.g. C:\Apps\
            // offers C:\Apps\A and C:\Apps\B.
            if (path.EndsWith(@"\"))
            {
                if (Directory.Exists(path))
                {
                    ResetFolders();
                    LoadLocalFolders(path);
                    return;
                }
            }

            if (string.IsNullOrEmpty(path))
            {
                ResetFolders();
                FolderCB.ItemsSource = Folders;
                return;
            }

            // When no suggestion starts with the typed text, the part up to the last backslash is
            // listed and the text is kept. Typing C:\Apps\Fo shows the subfolders of C:\Apps\ and
            // leaves C:\Apps\Fo in the box.
            if (!Folders.Exists(i => i.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
            {
                var lastSep = path.LastIndexOf('\\');
                if (lastSep != -1)
                {
                    ResetFolders();
                    LoadLocalFolders(path.Substring(0, lastSep + 1), path);
                }
            }
        }

        private void LoadLocalFolders(string path, string selectedPath = null)
        {
            if (selectedPath == null) selectedPath = path;

            // Setting Text moves the caret, so its position is read from the template's editable
            // text box first and restored afterwards. Without that template part, the caret
            // position falls back to the path length.
            TextBox tb = FolderCB.Template.FindName("PART_EditableTextBox", FolderCB) as TextBox;
            int carretIndex = tb?.CaretIndex ?? path.Length;

            try
            {
                // Missing or unreadable folders add nothing, and the error is swallowed so typing
                // is not interrupted.
                Folders.AddRange(Directory.GetDirectories(path));
            }
            catch { }

            FolderCB.ItemsSource = Folders;
            FolderCB.Text = selectedPath;
            if (tb != null)
                tb.CaretIndex = carretIndex;
        }
    }
}
