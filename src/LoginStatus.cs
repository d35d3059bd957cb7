/*
 * Lists the outcomes of a sign-in attempt, from success through the various refusal reasons, with
 * Error set apart at 99.
 */
namespace Updater
{
    public enum LoginStatus
    {
        Successful = 0,
        MFARequired = 1,
        JWTExpired = 2,
        InvalidCredentials = 3,
        LockedOut = 4,
        PasswordChangeRequired = 5,
        LicenseExpired = 6,
        AccessDisabled = 7,
        MissingProduct = 8,
        SeatLicensesExhausted = 9,
        IPRestricted = 10,
        MissingOffices = 11,
        Error = 99,
    }
}
