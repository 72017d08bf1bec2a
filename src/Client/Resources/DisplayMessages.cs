/*
 * Holds the fixed English texts the client shows the user when sign-in, one-time passwords,
 * certificates, profiles, licences or the connection to the controller fail. Each text is a
 * complete sentence or pair of sentences with no placeholders, so it can be shown as it stands.
 * Every member is a const string, so its value is compiled into each assembly that reads it. After
 * a text is changed, those assemblies must be rebuilt before they show the new wording.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// The messages shown to the user.
    /// </summary>
    public static class DisplayMessages
    {
        public const string ActionNotAvailable = "The request is no longer pending.";
        public const string ApiIncompatibleError = "This client is not compatible with the controller. Please update the client.";
        public const string CertificateFailed = "Sign-in with the certificate failed.";
        public const string ControllerConnectionError = "Could not connect to the controller. Please check your network connection.";
        public const string Fido2Rejected = "The security key sign-in was rejected.";
        public const string InternalError = "An internal error occurred.";
        public const string InvalidCertificateError = "The controller's certificate is not valid.";
        public const string InvalidClaimsToken = "The sign-in token is not valid. Please sign in again.";
        public const string InvalidControllerUrl = "The profile URL is not valid.";
        public const string InvalidIdentityProvider = "The identity provider was not found on the controller.";
        public const string InvalidOtp = "The one-time password is not valid.";
        public const string InvalidPassword = "Invalid username or password.";
        public const string LicenseError = "The user licence limit has been reached. Please contact your administrator.";
        public const string LoginFailed = "Sign-in failed.";
        public const string NoEntitlementToken = "You have no access to any site. Please contact your administrator.";
        public const string NotAController = "The address does not belong to a controller.";
        public const string OnBoardingFailedError = "On-boarding with the one-time password failed.";
        public const string OtpFailed = "The one-time password could not be checked.";
        /// <summary>
        /// A bare advice sentence with no failure named. The texts above that need this advice
        /// already carry it in their own wording.
        /// </summary>
        public const string PleaseContactYourAdministrator = "Please contact your administrator.";
        public const string ProcessFailedToStart = "The program could not be started.";
        public const string ProfileNotFound = "The profile was not found.";
        public const string ProfilesControlledByAdmin = "The profiles are controlled by your administrator.";
        public const string PushRejected = "The push request was rejected.";
        public const string SamlFailed = "Sign-in with the identity provider failed.";
        public const string WrongPin = "The PIN is not correct.";
    }
}
