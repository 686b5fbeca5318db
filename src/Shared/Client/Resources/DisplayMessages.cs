/*
 * Holds the English texts the client shows. Each is a static expression-bodied property that
 * returns a fixed string literal, so any value a text needs must be inserted by its caller.
 * ReconnectFallbackProfile is the only text with a placeholder. ProfileConfigurationUpdate and
 * ReconnectFallbackProfile are phrased as yes-or-no questions.
 */
namespace Shared.Client.Resources;

/// <summary>
/// The texts shown to the user, in English.
/// </summary>
public static class DisplayMessages
{
    public static string ApiIncompatibleError => "This client version is not compatible with the controller. Please update the client.";

    public static string CertificateFailed => "Signing in with the certificate failed.";

    public static string ClientUpdateFailed => "Downloading the client update failed.";

    public static string ControllerConnectionError => "The controller cannot be reached. Please check your network connection.";

    public static string InternalError => "An internal error occurred.";

    public static string Fido2Failed => "Verifying with the security key failed.";

    public static string Fido2PinRequired => "Enter the PIN of your security key.";

    public static string InvalidCertificateError => "The controller's certificate is not trusted.";

    public static string InvalidClaimsToken => "Your sign-in is no longer valid. Please sign in again.";

    public static string InvalidOtp => "The one-time password is not valid.";

    public static string InvalidProfileUrl => "The profile URL is not valid.";

    public static string InvalidIdentityProvider => "The identity provider was not found on the controller.";

    public static string InvalidPassword => "Invalid user name or password.";

    public static string LicenseError => "No license is available for your user. Please contact your administrator.";

    public static string LoginFailed => "Sign-in failed.";

    public static string NoEntitlementToken => "You are not entitled to any site.";

    public static string NotAController => "The address does not belong to a controller.";

    public static string OnBoardingFailedError => "Setting up the second factor failed.";

    public static string OtpFailed => "Checking the one-time password failed.";

    public static string PleaseContactYourAdministrator => "Please contact your administrator.";

    public static string ProfileConfigurationUpdate => "Your administrator has changed the profiles of this controller. Apply the change?";

    public static string PushOtpFailed => "The push request was not approved.";

    /// <summary>
    /// {0} is a composite-format placeholder, so string.Format(ReconnectFallbackProfile, name) puts
    /// the given name between the quotes.
    /// </summary>
    public static string ReconnectFallbackProfile => "The profile '{0}' can be reached again. Reconnect to it?";

    public static string SamlFailed => "Signing in with the identity provider failed.";

    public static string TokenRenewal => "Your sign-in ends soon. Please sign in again to stay connected.";
}
