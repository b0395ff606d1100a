namespace CyreTra.UI.ViewModels
{
    /// <summary>
    /// The pages of the account (licence management) dialog.
    /// </summary>
    public enum LicenseManagementState
    {
        Loading,
        InvalidLicense,
        ServerUnreachable,
        Success,
        LinkFile,
        ContactSupport,
        BetaMigration,
        AccountSetupComplete,
        WelcomeSignIn,
        AccountInfo
    }
}
