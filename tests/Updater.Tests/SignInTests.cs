using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    public class SignInTests : TempFolderTest
    {
        [Fact]
        public async Task SignInAgainstTheEnvironmentChecksThePasswordAndTakesTheUpdateUrl()
        {
            // As LoginView.Install_Click copies the selected environment's URLs into Config.
            var environment = Constants.GetEnvironment();
            Config.Instance.AuthenticateUrl = environment.AuthenticateUrl;
            Config.Instance.LogoutUrl = environment.LogoutUrl;
            _ = StandInServer.Folder; // starts the stand-in

            var (success, message) = await UpdaterApi.ValidateCredentials(StandInServer.Agency, StandInServer.Initials, StandInServer.Password);

            Assert.True(success, message);
            Assert.Equal($"http://127.0.0.1:{StandInServer.Port}/ralnodex.zip", Config.Instance.UpdateUrl);

            (success, message) = await UpdaterApi.ValidateCredentials(StandInServer.Agency, StandInServer.Initials, "wrong password");

            Assert.False(success);
            Assert.Equal("Invalid Login", message);
        }
    }
}
