using System;
using System.ComponentModel;
using System.Net;

namespace Updater
{
    class Downloader
    {
        public string DownloadFilePath { get; set; }

        public void DownloadFile(string url)
        {
            var client = new WebClient();

            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadFileCompleted += client_DownloadFileCompleted;

            DownloadFilePath = System.IO.Path.GetTempFileName();
            // Only the async download raises the progress and completion events; off the UI thread's
            // context, so that waiting for it can't hold them up.
            System.Threading.Tasks.Task.Run(() => client.DownloadFileTaskAsync(new Uri(url), DownloadFilePath)).GetAwaiter().GetResult();
        }

        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgressChanged?.Invoke(sender, e);
        }

        public event EventHandler<string> DownloadFileCompleted;
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadFileCompleted?.Invoke(sender, DownloadFilePath);
        }
    }
}
