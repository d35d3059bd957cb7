/*
 * Shows a diagnostic view of the shared Config. When the control loads, it fills one text area
 * with the current settings and another with the accumulated stage log. The Close button raises
 * OnClose, and the host decides what to do.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Updater
{
    /// <summary>
    /// Interaction logic for DebugView.xaml
    /// </summary>
    public partial class DebugView : UserControl
    {
        public string StageTrace { get; internal set; }

        public DebugView()
        {
            InitializeComponent();
            // The work waits for Loaded so that the text shows the Config values at display time,
            // not at construction.
            this.Loaded += DebugView_Loaded;
        }

        private void DebugView_Loaded(object sender, RoutedEventArgs e)
        {
            var config = Config.Instance;
            StringBuilder values = new StringBuilder();

            // Each setting goes on its own "Name: value" line. Null strings show as an empty
            // value.
            values.AppendLine("Destination: " + config.Destination);
            values.AppendLine($"RemoveDestinationFolder: {config.RemoveDestinationFolder}");
            values.AppendLine("UpdateUrl: " + config.UpdateUrl);
            values.AppendLine("ProgramToLaunch: " + config.ProgramToLaunch);
            values.AppendLine("ProgramToLaunchParameters: " + config.ProgramToLaunchParametersEncoded);
            values.AppendLine($"LaunchWhenFinished: {config.LaunchWhenFinished}");
            values.AppendLine("AgencyId: " + config.AgencyId);
            values.AppendLine($"CreateShortcut: {config.CreateShortcut}");
            values.AppendLine($"Migrate5xTools: {config.Migrate5xTools}");
            values.AppendLine("AuthenticateUrl: " + config.AuthenticateUrl);
            values.AppendLine("LogoutUrl: " + config.LogoutUrl);
            values.AppendLine("InstallationPackage: " + config.InstallationPackage);
            values.AppendLine($"CreateInstallLaunchShortcut: {config.CreateInstallLaunchShortcut}");

            values.AppendLine("Local App Data Folder: " + config.LocalAppData);
            values.AppendLine("Desktop Folder: " + config.DesktopFolder);
            values.AppendLine("Start Page Folder: " + config.StartPageFolder);

            // Variables and Stages are text controls declared in the XAML half of this partial
            // class.
            Variables.Text = values.ToString();

            // This is a snapshot of the log. Lines added after loading are not shown until the
            // control loads again.
            Stages.Text = Config.Instance.GetLog();
        }

        public event EventHandler OnClose;
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // If no handler is attached, clicking does nothing.
            OnClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
