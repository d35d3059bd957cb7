using System;
using System.Reflection;

namespace Updater
{
    public class AuthResponse
    {
        public Agency agency { get; set; }
        public Version version { get; set; }
        public string token { get; set; }
        string _message;
        public string message // Long/newline version
        { 
            get 
            {
               return _message;
            }
            set
            {
                _message = value?.Replace("<br>", "\n\n");
            }
        }
        public string desc { get; set; } // Short message if there is one
        public LoginStatus status { get; set; }

        public bool IsFatalStatus()
        {
            switch (this.status)
            {
                case LoginStatus.Successful:
                case LoginStatus.MFARequired:
                case LoginStatus.PasswordChangeRequired:
                    return false;
                default:
                    return true;
            }
        }

        public string LoginResponseMessage()
        {
            return string.IsNullOrWhiteSpace(this.message) ? (string.IsNullOrWhiteSpace(this.desc) ? this.LoginStatusString() : this.desc) : this.message;
        }

        public string LoginStatusString()
        {
            switch (status)
            {
                case LoginStatus.Successful:
                    return "";
                case LoginStatus.MFARequired:
                    return "Multi-factor authentication required";
                case LoginStatus.JWTExpired:
                    return "Expired";
                case LoginStatus.InvalidCredentials:
                    return "Invalid Login";
                case LoginStatus.LockedOut:
                    return "Too many login attempts";
                case LoginStatus.PasswordChangeRequired:
                    return "Password change required";
                case LoginStatus.LicenseExpired:
                    return "License expired";
                case LoginStatus.AccessDisabled:
                    return "Access disabled";
                case LoginStatus.MissingProduct:
                    return "Missing Product";
                case LoginStatus.SeatLicensesExhausted:
                    return "Exceeded Seats Licensed";
                case LoginStatus.Error:
                    return "Error";
                default:
                    return string.Empty;
            }
        }
    }

    public class Agency
    {
        public string name { get; set; }
    }

    public class Version
    {
        public string expected { get; set; }
        public string url { get; set; }
    }
}
