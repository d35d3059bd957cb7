using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

namespace Updater.Tests
{
    /// <summary>
    /// Starts the stand-in sign-in and download server once for the whole run, on the port that
    /// App.config points the environments at, serving a temp folder with one account.
    /// </summary>
    static class StandInServer
    {
        public const string Agency = "1234", Initials = "AB", Password = "secret123";

        public static readonly int Port = new Uri(ConfigurationManager.AppSettings["AuthenticateBase.Production"]).Port;

        /// <summary>The folder served; a file put here downloads as http://127.0.0.1:Port/NAME.</summary>
        public static readonly string Folder = Start();

        // Explicit, so the server starts before any member is used, SignIn included.
        static StandInServer()
        {
        }

        static string Start()
        {
            var folder = Path.Combine(Path.GetTempPath(), "updater-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "users.txt"), $"{Agency} {Initials} {Password}\n");
            AuthServer.Program.Serve(Port, folder);
            return folder;
        }

        /// <summary>
        /// Signs in to the stand-in as LoginView.Install_Click does: the environment's URLs into
        /// Config, then the credential check.
        /// </summary>
        public static Task<(bool success, string message)> SignIn(string password)
        {
            var environment = Constants.GetEnvironment();
            Config.Instance.AuthenticateUrl = environment.AuthenticateUrl;
            Config.Instance.LogoutUrl = environment.LogoutUrl;
            return UpdaterApi.ValidateCredentials(Agency, Initials, password);
        }
    }
}
