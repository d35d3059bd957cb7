/*
 * Hosts one install or update run. Install resets the view and starts a BackgroundWorker, whose
 * DoWork creates a fresh Installer, subscribes to its events and calls Start on the worker thread.
 * Every Installer event handler marshals to the UI thread with Dispatcher.Invoke before touching
 * controls or Config's log. Progress, stage text, errors and completion drive the progress bar,
 * stage line, message panel and buttons. The view reports its end through OnClose: true when the
 * Installer exits or a finished run closes itself, false from the cancel button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;

namespace Updater
{
    public partial class InstallView : UserControl
    {
        /// <summary>
        /// Replaced on every run; the force-close button and the completion handler act on the
        /// current instance.
        /// </summary>
        Installer installer;

        public InstallView()
        {
            InitializeComponent();
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
        }

        BackgroundWorker backgroundWorker = new BackgroundWorker();

        public void Install(bool retry = false)
        {
            // Registered message ids are shared across processes by name. Posting to window handle
            // 0xffff broadcasts the message to all top-level windows before any work starts.
            uint WM_RALNODEX_LOCAL_INSTALL = WindowHelpers.RegisterWindowMessage("WM_RALNODEX_LOCAL_INSTALL");
            WindowHelpers.PostMessage((IntPtr)0xffff, WM_RALNODEX_LOCAL_INSTALL, IntPtr.Zero, IntPtr.Zero);

            progressBar.Visibility = Visibility.Visible;
            retryBtn.Visibility = Visibility.Collapsed;
            Message = "";
            progressBar.IsIndeterminate = true;

            // On retry in Install or AutoUpdate mode, an existing package file is deleted and its
            // path cleared. A path that names no file is left in Config unchanged.
            if (retry)
            {
                if (Config.Instance.UpdateMode == UpdateMode.Install || Config.Instance.UpdateMode == UpdateMode.AutoUpdate)
                {
                    if (!string.IsNullOrEmpty(Config.Instance.InstallationPackage))
                    {
                        if (File.Exists(Config.Instance.InstallationPackage))
                        {
                            File.Delete(Config.Instance.InstallationPackage);
                            Config.Instance.InstallationPackage = null;
                        }
                    }
                }
            }

            // RunWorkerAsync throws if the worker is still busy. The retry button is made visible
            // only by the error handler.
            backgroundWorker.RunWorkerAsync();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                installer = new Installer();
                installer.ProgressChanged += Installer_ProgressChanged;
                installer.StageChanged += Installer_StageChanged;
                installer.Error += Installer_OnError;
                installer.Completed += Installer_Completed;
                installer.Exit += Installer_Exit;
                installer.ShowForceCloseButton += Installer_ShowForceCloseButton;
                installer.Start();
            }
            catch (Exception ex)
            {
                // Only exceptions thrown by creating the Installer or by Start land here. They
                // show in the message panel but, unlike Installer errors, do not reveal the retry
                // button.
                this.Dispatcher.Invoke(() => Message = ex.Message);
            }
        }

        private void Installer_ShowForceCloseButton(object sender, bool show)
        {
            this.Dispatcher.Invoke(() =>
            {
                forceCloseBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        public string Message
        {
            get => messageText.Text;
            set
            {
                messageText.Text = value;
                // Null or empty text collapses the message panel.
                message.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void SetStage(string content)
        {
            Trace.WriteLine(content);
            stage.Text = content;
            // Each stage line is also appended to Config's log with a timestamp.
            Config.Instance.AddLogLine($"{DateTime.Now} {content}");
        }

        private void Installer_OnError(object sender, ErrorDetailEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                SetStage(e.Description);
                // GetException may return null, leaving both the logged stack trace and the
                // message null. The exception log line is added only when the message is
                // non-empty.
                Config.Instance.AddLogLine(e.GetException()?.StackTrace);
                Message = e.GetException()?.Message;

                progressBar.Visibility = Visibility.Collapsed;
                retryBtn.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(Message))
                {
                    Config.Instance.AddLogLine($"{DateTime.Now} Exception: {Message}");
                }
            });
        }

        private void Installer_ProgressChanged(object sender, InstallProgress e)
        {
            this.Dispatcher.Invoke(() =>
            {
                progressBar.IsIndeterminate = false;
                progressBar.Visibility = e.Processed == e.Total ? Visibility.Collapsed : Visibility.Visible;
                // Example: 3 of 8 processed gives 37.5, truncated to 37. When Processed reaches
                // Total the bar is hidden.
                double total = ((double)e.Processed) * 100 / e.Total;
                progressBar.Value = int.Parse(Math.Truncate(total).ToString());
            });
        }

        private void Installer_StageChanged(object sender, string stage)
        {
            this.Dispatcher.Invoke(() =>
            {
                SetStage(stage);
            });
        }

        private void Installer_Exit(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                OnClose?.Invoke(this, true);
            });
        }

        private void Installer_Completed(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                progressBar.Visibility = Visibility.Collapsed;
                progressBar.IsIndeterminate = false;
                SetStage(Config.Instance.UpdateMode == UpdateMode.Install
                                                                    ? "Install Complete" : "Update Complete");
                cancelBtn.Content = "Close";
                if (Config.Instance.LaunchWhenFinished)
                {
                    // This handler ignores its bool argument, so after completion, closing with
                    // the cancel button also launches the program.
                    OnClose += ((s, a) =>
                    {
                        installer.LaunchProgram();
                    });
                }

                // When there are import results, the view stays open so the user can read them.
                // Otherwise, when launching is wanted, OnClose fires at once and runs the launch
                // handler added above.
                if (installer.VeldatoToolsImporter != null)
                {
                    installer.VeldatoToolsImporter.GetResults(detailMessage);
                    detailMessage.Visibility = Visibility.Visible;
                }
                else
                {
                    if (Config.Instance.LaunchWhenFinished)
                    {
                        OnClose?.Invoke(this, true);
                    }
                }
            });
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke(this, false);
        }

        public event EventHandler<bool> OnClose;
        public event EventHandler<bool> OnViewLog;

        private void retryBtn_Click(object sender, RoutedEventArgs e)
        {
            SetStage("Preparing to install...");

            Install(true);
        }

        private void forceCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only sets a flag on the current Installer; the Installer reads it during its own
            // run.
            installer.CloseRunningApplications = true;
        }

        private void viewLog_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                OnViewLog?.Invoke(this, true);
            });
        }
    }
}
