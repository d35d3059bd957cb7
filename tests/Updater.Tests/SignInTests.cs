/*
 * Signs in to the local test server twice: the right password succeeds and stores the update URL
 * in Config, a wrong one gets status 3, shown as Invalid Login.
 */
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    public class SignInTests : TempFolderTest
    {
        [Fact]
        public async Task SignInAgainstTheEnvironmentChecksThePasswordAndTakesTheUpdateUrl()
        {
            var (success, message) = await StandInServer.SignIn(StandInServer.Password);

            Assert.True(success, message);
            Assert.Equal($"http://127.0.0.1:{StandInServer.Port}/ralnodex.zip", Config.Instance.UpdateUrl);

            (success, message) = await StandInServer.SignIn("wrong password");

            Assert.False(success);
            Assert.Equal("Invalid Login", message);
        }
    }
}
