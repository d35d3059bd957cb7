using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Windows;

using static Updater.App;

namespace Updater
{
    public static class LaunchUpdate
    {
        /// <summary>
        /// Launch the update process and wait until complete.
        /// </summary>
        /// <param name="updateUrl">The address to download the ralnodex.zip file.</param>
        /// <param name="agencyId">The current agency id.</param>
        /// <param name="user">the current user for delayed launch settings.</param>
        public static bool Launch(string updateUrl, int agencyId, string user)
        {
            var config = Config.Instance;

            config.Destination = Environment.CurrentDirectory;
            config.UpdateUrl = updateUrl;

            var mainModule = Process.GetCurrentProcess().MainModule;
            var assemblyName = mainModule.FileName;
            config.ProgramToLaunch = assemblyName;

            // save the current program path and parameters in base64
            var params_ = Environment.CommandLine;
            if (params_.IndexOf("/USER:", StringComparison.CurrentCultureIgnoreCase) == -1 && !string.IsNullOrWhiteSpace(user))
                params_ += " /USER:\"" + user + "\"";

            if (params_.IndexOf("/agency:", StringComparison.CurrentCultureIgnoreCase) == -1)
                if (agencyId != 0)
                    params_ += $" /agency:\"{agencyId:D8}\" ";

            config.ProgramToLaunchParametersEncoded = Convert.ToBase64String(
                                                        Encoding.UTF8.GetBytes(params_));
            var view = new global::Updater.MainWindow();
            var retValue = view.ShowDialog();
            return retValue == true;
        }
    }
}
