/*
 * Hosts one view at a time in the context area and moves between the login, install, manual update
 * and debug views by swapping its content. The start view depends on Config.Instance.UpdateMode,
 * and each view's events decide the next one. The install view closes the window with its result.
 * The debug view, toggled by F12, remembers the view it replaced and restores it on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        const int DWMWA_CAPTION_COLOR = 35;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, int[] attrValue, int attrSize);

        /// <summary>
        /// The view to restore when the debug view closes; null while no debug view is shown.
        /// </summary>
        private object PriorView;

        public MainWindow()
        {
            this.InitializeComponent();

            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Config.Instance.UpdateMode == UpdateMode.ManualUpdate)
            {
                var view = new ManualUpdateView();
                view.OnUpdate += ManualUpdateView_OnUpdate;

                this.context.Content = view;
            }
            else
            {
                // Only a fresh Install starts with sign-in; InstallFromUpdate and AutoUpdate go
                // straight to installing.
                switch (Config.Instance.UpdateMode)
                {
                    case UpdateMode.Install:
                        LoadLoginView();
                        break;

                    default:
                        LoadInstallView();
                        break;
                }
            }

            SetTitleBarColor();
        }

        private void SetTitleBarColor()
        {
            // Any failure is ignored, so styling the title bar can never stop the window from
            // opening.
            try
            {
                // EnsureHandle creates the native window handle if needed, so the title bar can be
                // styled from Loaded.
                IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
                int[] attrValue = { 0x00974C00, 0x00000255, 0x00000255, 0x00000255 };
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, attrValue, 4 * 1);
            }
            catch
            {

            }
        }

        private void LoadLoginView()
        {
            var view = new LoginView();
            view.OnSuccess += LoginView_OnSuccess;

            this.context.Content = view;
        }

        private void LoadInstallView()
        {
            var view = new InstallView();
            view.OnClose += InstallView_OnClose;
            view.OnViewLog += InstallView_OnViewLog;

            this.context.Content = view;
            // Installing starts as soon as the view is shown, and only after its events are wired,
            // so no close or log request is missed.
            view.Install(false);
        }

        private void InstallView_OnViewLog(object sender, bool e)
        {
            this.ShowDebugView();
        }

        private void ManualUpdateView_OnUpdate(object sender, bool install)
        {
            // True means the user chose a full install, which needs sign-in first; false runs the
            // update directly.
            if (install)
            {
                LoadLoginView();
            }
            else
            {
                LoadInstallView();
            }
        }

        private void InstallView_OnClose(object sender, bool dialogResult)
        {
            // Passes the install view's result to the code that opened this window, then closes
            // it.
            this.DialogResult = dialogResult;
            this.Close();
        }

        private void LoginView_OnSuccess(object sender, EventArgs e)
        {
            LoadInstallView();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                if (this.context.Content is DebugView)
                {
                    this.CloseDebugView();
                }
                else
                {
                    this.ShowDebugView();
                }
            }
        }

        public void ShowDebugView()
        {
            // The sidebar is hidden while the debug view is shown and made visible again in
            // CloseDebugView.
            this.SideBar.Visibility = Visibility.Collapsed;

            this.PriorView = this.context.Content;
            DebugView view = new DebugView();
            view.OnClose += DebugView_OnClose;

            this.context.Content = view;
        }

        private void DebugView_OnClose(object sender, EventArgs e)
        {
            this.CloseDebugView();
        }

        private void CloseDebugView()
        {
            this.context.Content = this.PriorView;
            this.PriorView = null;
            this.SideBar.Visibility = Visibility.Visible;
        }
    }
}
