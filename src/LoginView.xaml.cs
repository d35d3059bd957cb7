/*
 * Collects agency ID, initials and password, checks them against the server and, on success,
 * stores the user's choices in Config and raises OnSuccess. OnInitialized picks the starting
 * environment, fills the environment list and decides whether it is shown; Loaded then places
 * focus. Install_Click validates input locally, copies the selected environment's URLs into
 * Config, awaits the credential check, and then either reports the error or hands over. Two
 * password boxes hold one value, and GetPassword always reads whichever one is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace Updater
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        public event EventHandler OnSuccess;

        public LoginView()
        {
            this.InitializeComponent();

            this.Loaded += LoginView_Loaded;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            this.KeyDown += LoginView_KeyDown;
            HSEnvironment environment = Config.Instance.Environment;

            var processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            // A process name starting with HSLiveInstall or HSTestInstall, in any case, overrides
            // the configured environment with LiveDB or Staging.
            if (processName.StartsWith("HSLiveInstall", StringComparison.OrdinalIgnoreCase))
            {
                environment = HSEnvironment.LiveDB;
            }
            else if (processName.StartsWith("HSTestInstall", StringComparison.OrdinalIgnoreCase))
            {
                environment = HSEnvironment.Staging;
            }

            var environments = Constants.GetEnvironments();
            foreach (var i in environments)
            {
                 environmentCombo.Items.Add(i);
            }
            // Find returns null when no listed environment matches, which leaves the combo without
            // a selection; Install_Click then falls back to Production.
            environmentCombo.SelectedItem = environments.Find(i => i.Environment == environment);

            // The environment picker stays hidden only for Production, unless the user's Windows
            // domain matches a fixed name, compared case-insensitively.
            ShowEnvironment(environment != HSEnvironment.Production || string.Compare(System.Environment.UserDomainName, "ralnodexinc", true) == 0);
            agencyId.Text = Config.Instance.AgencyId;

            ShowMigrate5xTools();
        }

        private void ShowMigrate5xTools()
        {
            this.migrate5xTools.Visibility = VELDATOToolsImporter.MigrationAvailable() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Set the cursor to the appropriate input field and initialize Caps Lock warning.
        /// </summary>
        private void LoginView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded runs after OnInitialized, so this replaces the focus that ShowEnvironment set
            // there. A remembered agency ID sends the cursor straight to the initials box.
            if (String.IsNullOrWhiteSpace(this.agencyId.Text))
            {
                this.agencyId.Focus();
            }
            else
            {
                this.userInitials.Focus();
            }

            // Checked on load as well as on key press, since Caps Lock may already be on when the
            // view opens.
            UpdateCapsLockWarning();
        }

        private void LoginView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F11 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+F11 toggles the environment picker, using the label's visibility as the
                // current state.
                ShowEnvironment(this.environmentLabel.Visibility == Visibility.Collapsed);
            }
            else if (e.Key == Key.CapsLock)
            {
                UpdateCapsLockWarning();
            }
        }

        /// <summary>
        /// Turn the Caps Lock warning on or off.
        /// </summary>
        private void UpdateCapsLockWarning()
        {
            bool capsLockOn = Keyboard.IsKeyToggled(Key.CapsLock);
            CapsLockWarning.Visibility = capsLockOn ? Visibility.Visible : Visibility.Hidden;
        }

        private void ShowEnvironment(bool show)
        {
            this.environmentLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.environmentCombo.Visibility = this.environmentLabel.Visibility;

            if (show)
            {
                this.environmentCombo.Focus();
            }
            else
            {
                this.agencyId.Focus();
            }
        }

        private bool ValidateData()
        {
            // Each failing check appends its sentence, so all problems show at once. Writing the
            // string even when it is empty clears earlier messages.
            string errors = "";
            if (string.IsNullOrEmpty(this.agencyId.Text))
            {
                errors += "Agency ID cannot be left blank. ";
            }
            if (string.IsNullOrEmpty(this.userInitials.Text))
            {
                errors += "User Initials cannot be left blank. ";
            }
            if (string.IsNullOrEmpty(GetPassword()))
            {
                errors += "Password cannot be left blank. ";
            }
            else if (GetPassword().Length < 8)
            {
                // Length is checked only on a non-empty password: a 7-character password fails
                // here, while an empty one gets only the blank message.
                errors += "Password must be at least 8 characters long. ";
            }

            this.message.Text = errors;
            return string.IsNullOrEmpty(errors);
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateData())
            {
                try
                {
                    // Config is updated from the selected environment before the credential check
                    // and stays that way even if the check fails. With no selection, both URLs
                    // become null and the environment defaults to Production.
                    Config.Instance.AuthenticateUrl = (this.environmentCombo.SelectedItem as EnvironmentInfo)?.AuthenticateUrl;
                    Config.Instance.LogoutUrl = (this.environmentCombo.SelectedItem as EnvironmentInfo)?.LogoutUrl;
                    Config.Instance.Environment = (this.environmentCombo.SelectedItem as EnvironmentInfo)?.Environment ?? HSEnvironment.Production;

                    var (success, error) = await UpdaterApi.ValidateCredentials(this.agencyId.Text, this.userInitials.Text, this.GetPassword());
                    if (success)
                    {
                        // The agency ID and checkbox choices are saved only after the server
                        // accepts the credentials. An unchecked or undetermined box counts as
                        // false.
                        Config.Instance.AgencyId = this.agencyId.Text;
                        Config.Instance.CreateShortcut = this.createShortcut.IsChecked.GetValueOrDefault();
                        Config.Instance.Migrate5xTools = this.migrate5xTools.IsChecked.GetValueOrDefault();
                        Config.Instance.LaunchWhenFinished = this.launchWhenFinished.IsChecked.GetValueOrDefault();

                        this.OnSuccess?.Invoke(this, new EventArgs());
                    }
                    else
                    {
                        this.message.Text = error;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the check is shown together with the host of the
                    // authentication URL, so the user can see which server was tried.
                    Uri.TryCreate(Config.Instance.AuthenticateUrl, UriKind.Absolute, out var uri);
                    this.message.Text = ex.Message + "\r\nDomain: " + uri?.Host;
                }
            }
        }

        private void agencyId_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed input that holds a non-digit, so keyed entry into the agency ID is
            // digits only. Empty input passes, since All is true for no characters.
            e.Handled = e.Text.All(Char.IsDigit) == false;
        }

        private string GetPassword()
        {
            // Reads from the plain text box while the password is shown, because the two boxes
            // aren't bound to each other.
            if (this.password.Visibility != Visibility.Visible)
            {
                return this.passwordTxt.Text;
            }
            return this.password.Password;
        }

        private void ShowPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPasswordBtn.Visibility = Visibility.Collapsed;
            this.HidePasswordBtn.Visibility = Visibility.Visible;
            // Copies the current password across before swapping boxes, so the revealed text
            // matches what was typed; Hide copies it back the same way.
            this.passwordTxt.Text = this.password.Password;
            this.password.Visibility = Visibility.Collapsed;
            this.passwordTxt.Visibility = Visibility.Visible;


        }

        private void HidePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPasswordBtn.Visibility = Visibility.Visible;
            this.HidePasswordBtn.Visibility = Visibility.Collapsed;
            this.password.Password = this.passwordTxt.Text;
            this.password.Visibility = Visibility.Visible;
            this.passwordTxt.Visibility = Visibility.Collapsed;

        }
    }
}
