/*
 * Runs the client's login against a controller and turns network, HTTP and certificate failures
 * into user-facing error exceptions. InitializeController stores the controller URL, fetches and
 * checks the CA certificate against the expected fingerprints, then resolves the named identity
 * provider. LoginAsync then gets a claims token, entitlement tokens and a VPN certificate, in that
 * order. _controllerUrl and _identityProvider are shared state: initialization and login set them,
 * IsOperationValid checks them, and CleanUp clears them. Many failure paths first raise the
 * collective failover event, which can replace the pending error with
 * CollectiveFailoverPendingException; IsDnsResponsive separately probes name resolution of the
 * controller host.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Extensions;

using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds one controller session at a time; InitializeController must run before LoginAsync or
    /// LoginWithOnBoardingOtpAsync, or IsOperationValid throws InvalidOperationException.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        /// <summary>
        /// Handlers return whether a collective failover is pending; TriggerFailoverAsync acts on
        /// the result that AsyncEvent.InvokeAsync returns for them.
        /// </summary>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

        /// <summary>
        /// Callers await this inside catch blocks just before their own throw. When a failover is
        /// pending, CollectiveFailoverPendingException leaves instead and the caller's mapped error
        /// is never thrown. LoginAsync catches that exception, clears tokens and rethrows it.
        /// </summary>
        private async Task TriggerFailoverAsync()
        {
            bool isPending = await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync)
                                             .ConfigureAwait(false);

            if (isPending)
            {
                throw new CollectiveFailoverPendingException();
            }
        }

        private readonly IControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// Passed unchanged to RetrieveCaCertificate each time a controller is set.
        /// </summary>
        private readonly bool _requireCaCertificateInSystemStorage;
        /// <summary>
        /// Null until SetNewController runs and again after CleanUp; IsOperationValid treats null
        /// as "not initialized".
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by InitializeController after the provider lookup succeeds, overwritten by
        /// LoginAsync from the login data, and cleared by CleanUp.
        /// </summary>
        private IdentityProvider _identityProvider;
        /// <summary>
        /// Two seconds, used both as the DnsClient query timeout and as the cancellation delay for
        /// mobile resolution.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Removes the claims token, the authorization data and the certificate provider's login
        /// tokens, but keeps the controller URL and identity provider. Every handled failure in
        /// LoginAsync calls it, and so does CleanUp.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With the default argument it checks only the controller URL. LoginAsync uses that form
        /// because it takes the identity provider from the login data right after. The entitlement,
        /// VPN and OTP steps pass true so that both fields are required.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }
            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        public bool IsControllerInitialized()
        {
            // Needs the URL, the identity provider and an initialized API; a controller whose
            // provider lookup failed reports false.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// The order matters. SetNewController stores the URL and may return a newly retrieved CA
        /// certificate. Only such a certificate is checked against the fingerprints. The identity
        /// provider is fetched last and stored only if the lookup succeeds, so a failure here
        /// leaves the URL set but not the provider. newCertificateFingerprint reports which
        /// expected fingerprint matched.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
        {
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);

            // An empty result means either that no new certificate was retrieved or that it was
            // rejected and the next CA was migrated; in both cases no fingerprint check is done.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with nothing to compare it to is rejected rather than accepted
                // unverified.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // Lower-case SHA-256 thumbprint of the retrieved certificate; the comparison below
                // ignores case anyway.
                string newCaFingerprint = newCertificate.GetSha256ThumbprintLower();
                if (!CheckFingerprints(newCaFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // CheckFingerprints sets its out value to the next fingerprint even when it
                    // fails, so it is reset here before throwing.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {newCaFingerprint}\n" +
                             "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                Log.Info("CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info("Identity Provider " + identityProviderName + " found.");
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Accepts the controller's thumbprint if it equals either the current or the next expected
        /// fingerprint, ignoring case. Example: controller "ab12", current "AB12" gives true with
        /// "AB12"; current "cd34" and next "ab12" gives true with "ab12"; an empty next fingerprint
        /// with no current match gives false. A null current fingerprint simply fails the first
        /// test.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            // if this is a certificate we already trust
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            // we might have received an updated one?
            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The URL is stored before anything can fail, so it stays set after any exception below.
        /// The API is initialized with the new certificate if one was retrieved, otherwise with the
        /// provider's existing CA certificate. Failures are logged and mapped to
        /// ErrorMessageException or IOErrorMessageException; exception types not listed propagate
        /// unchanged.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(
                    controllerUrl,
                    _controllerApi,
                    _secureStorage,
                    _requireCaCertificateInSystemStorage);

                try
                {
                    // A new certificate takes precedence over the one the certificate provider
                    // already holds.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException e)
                {
                    newCertificate = null; // new certificate not accepted
                    // If the CA itself was invalid and migrating to the next CA succeeds, the
                    // method returns normally with no new certificate, so InitializeController
                    // skips the fingerprint check.
                    if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Codes below 500 mean the host answered but rejected the request, so it is
                // reported as not a controller. Example: 404 gives NotAController, while 503 gives
                // InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.IO.IOException ex)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// A null lookup result means the provider name is unknown. HTTP errors are split at 500 as
        /// in SetNewController, and other exceptions such as IOException propagate unchanged.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                ProviderNameObject providerNameObject = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerNameObject == null)
                {
                    Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerNameObject);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Only the URL is required because the identity provider comes from loginData and replaces
        /// whatever InitializeController stored. The three steps must run in order: the claims
        /// token first, then the entitlement tokens, then the VPN certificate. Every exception type
        /// caught below clears the login tokens first. Exceptions not listed, such as
        /// HttpSeeOtherException rethrown by LoginControllerAsync, leave without clearing them.
        /// </summary>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            IsOperationValid();

            _identityProvider = loginData.IdentityProvider;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Continues a login after an on-boarding OTP is required. It validates the OTP against
        /// loginData.OnBoardingOtpSeed in place of the claims token request, then runs the same
        /// entitlement and VPN steps. Both the URL and the identity provider must be set. Unlike
        /// LoginAsync, no handler here clears the login tokens.
        /// </summary>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            IsOperationValid(true);
            try
            {
                PostAuthenticationResponse response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
                // The response may be null; the null-conditional access then means no password
                // warning is added.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers the NoEntitlementException itself is rethrown, so callers can
                // tell it apart from the mapped error used for other providers.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw; // no token to retrieve for SAML login this may be considered as a success
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (System.IO.IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + e.Message);
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// The lookup runs synchronously and has no IsOperationValid check. On a CA certificate
        /// error it migrates to the next CA and retries once. That retry sits inside the catch
        /// clause, so its exceptions propagate without the IO or HTTP mapping below.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            try
            {
                Log.Info("Fetching provider details for '" + providerName + "'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException e)
            {
                // migrate to updated next CA
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(e.Message);
                }
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Clears the certificate provider's login tokens before requesting a new claims token. A
        /// null response throws ArgumentNullException inside the try; the ArgumentException handler
        /// catches it, triggers failover and reports PleaseContactYourAdministrator with the
        /// parameter name. The retry after CA migration runs in a catch clause, so its failures
        /// bypass the other handlers.
        /// </summary>
        private async Task LoginControllerAsync([System.Diagnostics.CodeAnalysis.NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            _certificateProvider.CleanLoginTokens();
            try
            {
                PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                if (response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException e)
            {
                // migrate to next CA is possible
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }
                PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                // The retried response is not null-checked the way the first one is.
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // it means the Authentication is delegated to other GW, we do not handle the redirect here.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                // Rewrapped so that LoginAsync reports it as an incompatible API version.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                _identityProvider.DiscardToken(discardCache: true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The 412 body holds the on-boarding error. When an OTP is required, its message
                // and username go to the caller in OnBoardingOtpException; otherwise on-boarding
                // is reported as failed.
                var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException()
                    {
                        OtpMessage = onBoardingError.OtpMessage,
                        Username = onBoardingError.Username
                    };
                }
                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + onBoardingError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Adds a consumable only when the controller sent a password warning; a null warning adds
        /// nothing.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Success needs at least one token. With zero tokens it throws NoEntitlementException,
        /// which no handler here catches, so LoginAsync and LoginWithOnBoardingOtpAsync decide how
        /// to report it. The license handler comes before the general HTTP handler and passes the
        /// status code on to the error.
        /// </summary>
        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// A non-empty message of the day becomes a full-screen consumable for the controller host;
        /// an empty or null one adds nothing. ForceKeepMeSignedIn becomes null when the controller
        /// sent no client settings.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// A false result from UpdateVpnCertificate ends the login with LoginFailed and triggers no
        /// failover. Only IO and HTTP errors trigger a failover.
        /// </summary>
        private async Task UpdateVpnTokenAsync()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                if (_controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Uses whatever identity provider is currently stored and does not run IsOperationValid
        /// first.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Android and iOS resolve names through the system resolver instead of DnsClient.
        /// </summary>
        private static bool IsMobile => System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS();
        /// <summary>
        /// Off mobile, it sends an uncached A-record query for the controller host with the
        /// two-second timeout. Any answer counts as responsive, because the returned records are
        /// never inspected. Any exception gives false, including the NullReferenceException raised
        /// when no controller URL is set.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }

            try
            {
                var lookup = new LookupClient();
                await lookup.QueryAsync(new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN), new DnsQueryAndServerOptions()
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                });
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("DNS lookup failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false without a lookup when no host is known. Otherwise it resolves the host
        /// with a cancellation token that fires after two seconds. It returns true only when at
        /// least one address comes back. Cancellation and resolver errors are caught and give
        /// false.
        /// </summary>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            string host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                System.Net.IPAddress[] addresses =
                    await System.Net.Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);

                return addresses is { Length: > 0 };
            }
            catch (Exception ex)
            {
                Log.Debug("DNS resolution failed for host '" + host + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the tokens, the stored controller URL and identity provider, and the API state.
        /// After this, IsOperationValid throws until InitializeController runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Disposing ends the session through CleanUp; calling it again repeats the same clearing.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
    }
}
