/*
 * Pins down how AuthResponse reads a sign-in reply: which LoginStatus values let sign-in go on,
 * and which text is shown to the user.
 */
using System;
using System.Linq;
using Xunit;

namespace Updater.Tests
{
    public class AuthResponseTests
    {
        [Fact]
        public void OnlySuccessMfaAndPasswordChangeAreNotFatal()
        {
            // Builds a response for every LoginStatus value, so any value outside the three
            // expected ones must count as fatal.
            var notFatal = Enum.GetValues(typeof(LoginStatus)).Cast<LoginStatus>().Where(status => !new AuthResponse { status = status }.IsFatalStatus());

            Assert.Equal(new[] { LoginStatus.Successful, LoginStatus.MFARequired, LoginStatus.PasswordChangeRequired }, notFatal.ToArray());
        }

        [Fact]
        public void MessageShownIsMessageElseDescElseTheStatusText()
        {
            Assert.Equal("Too many login attempts", new AuthResponse { status = LoginStatus.LockedOut }.LoginResponseMessage());
            Assert.Equal("Locked", new AuthResponse { status = LoginStatus.LockedOut, desc = "Locked" }.LoginResponseMessage());
            // The message text wins over desc, and each <br> in it becomes two newlines.
            Assert.Equal("Locked out.\n\nCall us.", new AuthResponse { status = LoginStatus.LockedOut, desc = "Locked", message = "Locked out.<br>Call us." }.LoginResponseMessage());
        }
    }
}
