/*
 * Client-side gateway to the controller that pairs each request on an inner ControllerCoreApi with
 * the shared client state it needs: claims and authorization tokens from the token provider, the
 * CA certificate from the certificate provider, on-boarding cookies from secure storage, and
 * device information. Authentication paths (claims token, on-boarding OTP, OTP and password
 * remedies) end by writing the returned token or authentication data back to the token provider.
 * Successful authentications go through HandlePostAuthenticationAsync, which stores cookies and
 * starts a device claims update. Several calls catch a CertificateInvalidException with an invalid
 * CA, switch to a stored next CA certificate with MigrateNextCaCertificate, and retry once.
 * Initialize or Reinitialize must run before requests, since ValidateOtpAsync and
 * ValidateEnterPassword check IsInitialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
  /// <summary>
  /// Implements the controller, remedy-action and certificate-fetcher interfaces on one object, so
  /// the certificate provider can be handed this instance as its fetcher.
  /// </summary>
  public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
  {
    /// <summary>
    /// Raised only from UpdateEntitlementTokensAsync when authorization returns no tokens but
    /// carries forced, admin-controlled profile settings.
    /// </summary>
    public event Func <ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

    public bool IsInitialized => this._coreApi.IsInitialized;

    /// <summary>
    /// Stores the collaborators as given and creates its own ControllerCoreApi from the source-IP
    /// provider and timeout; the core API is not initialized here, so Initialize must follow.
    /// </summary>
    public ControllerApi (ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup, IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
      this._systemInformationProvider = systemInformationProvider;
      this._deviceClaimsHandler = deviceClaimsHandler;
      this._secureStorage = secureStorage;
      this._certificateProvider = certificateProvider;
      this._tokenProvider = tokenProvider;
      this._setup = setup;
      this._coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
    }

    /// <summary>
    /// Rewrites stored profile CA fingerprints from the current CA to the next one, comparing
    /// lowercase SHA-256 thumbprints.
    /// </summary>
    private void MigrateProfilesCaFingerprints(string nextCaCertificate)
    {
      string newCaCertFingerPrint = nextCaCertificate?.GetSha256ThumbprintLower();
      string caCertFingerPrint = this._certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
      // If either certificate is missing, for example no current CA is set, no profiles are
      // touched.
      if (newCaCertFingerPrint == null || caCertFingerPrint == null)
      {
        return;
      }

      this._setup.MigrateProfilesCaFingerprints(caCertFingerPrint, newCaCertFingerPrint);
    }

    public void CleanUp()
    {
      this._coreApi.CleanUp();
      this._deviceClaimsHandler.CleanUp();
    }

    public void ResetConnection()
    {
      this._coreApi.ResetConnection();
    }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
      this._coreApi.Initialize(controllerUrl, caCertificate);
    }

    public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
    {
      this._coreApi.ReinitializeFetcher(controllerUrl, apiVersion, this._certificateProvider.CaCertificate);
    }

    public ProviderNameObject FetchIdentityProviderByName(string name)
    {
      return this._coreApi.GetIdentityProviderByName(name);
    }

    public ProviderNameObject FetchIdentityProviderById(Guid id)
    {
      return this._coreApi.GetIdentityProviderById(id);
    }

    /// <summary>
    /// Keeps both lists in fields so that a later StartScheduledDeviceClaimUpdateAsync can repeat
    /// the update with the same inputs.
    /// </summary>
    public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
      this._onDemandClaims = onDemandClaims;
      this._deviceScriptChecksums = deviceScriptChecksums;
      await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
    }

    /// <summary>
    /// Reuses the lists from the last RunDeviceClaimsUpdateAsync; before any such call both are
    /// null.
    /// </summary>
    public async Task StartScheduledDeviceClaimUpdateAsync()
    {
      Log.Debug("Starting a scheduled device claim update");
      // The download lambda reads the token provider's claims token only when scripts are
      // downloaded, so it uses whatever token is current at that time.
      await this._deviceClaimsHandler.StartDeviceClaimsUpdateAsync(this._onDemandClaims, this._deviceScriptChecksums, scriptsToDownload => this._coreApi.DownloadScripts(this._tokenProvider.ClaimsToken, scriptsToDownload));
    }

    /// <summary>
    /// Gets a claims token for the provider, sending the stored on-boarding cookie for this CA,
    /// provider and device when one exists.
    /// </summary>
    public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
    {
      Log.Info("Retrieving claims token.");
      string caCert = this._certificateProvider.CaCertificate;
      // A null key means no cookie lookup is done, and HandlePostAuthenticationAsync later tries
      // to derive a key from the returned username instead.
      string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCert, provider, this._systemInformationProvider.DeviceInfo);

      string onBoardingCookie = null;
      if (onBoardingKey != null)
      {
        Log.Info(string.Format("Fetching on-boarding cookie for '{0}' from secure storage.", onBoardingKey));
        onBoardingCookie = this._secureStorage.FetchOnBoardingCookie(onBoardingKey);
        // An empty stored cookie is turned into null so the core API gets no cookie at all.
        if (string.IsNullOrEmpty(onBoardingCookie))
        {
          Log.Info("No on-boarding cookie found.");
          onBoardingCookie = null;
        }
        else
        {
          Log.Info(string.Format("On-boarding cookie available for '{0}'.", onBoardingKey));
        }
      }

      AuthenticationData authenticationResponse = this._coreApi.GetClaimsToken(provider, this._systemInformationProvider.DeviceInfo, this._tokenProvider.ClaimsToken, onBoardingCookie);
      // If either call throws, the provider's token is not discarded, because DiscardToken below
      // is never reached.
      PostAuthenticationResponse postAuthenticationResponse = await this.HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);

      // Discard the token from the provider as it has already been used to authenticate
      provider.DiscardToken(false);
      return postAuthenticationResponse;
    }

    /// <summary>
    /// Exchanges the current claims token and device claims token for entitlement tokens, logs what
    /// came back, and stores the result only when at least one token arrived.
    /// </summary>
    public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
    {
      Log.Info("Retrieving entitlement tokens.");
      AuthorizationData authorizationData = this._coreApi.Authorize(this._tokenProvider.ClaimsToken, this._deviceClaimsHandler.DeviceClaimsToken);

      // A non-empty token list is the success case; only here does the token provider receive the
      // new AuthorizationData.
      if (authorizationData.Tokens.Count > 0)
      {
        Log.Info(string.Format("{0} new entitlement token(s) retrieved.", authorizationData.Tokens.Count));
        SortedSet<string> policies = new SortedSet<string>();
        foreach (SiteEntitlements siteInfo in authorizationData.SiteEntitlements)
        {
          Log.Info(siteInfo.ToEntitlementLogString());
          // Policy names from every site entitlement are merged into a sorted set, so duplicates
          // appear once and the log line is in alphabetical order.
          policies.UnionWith(siteInfo.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
        }
        Log.Info("Policies: " + string.Join(", ", policies));

        List<RingfenceRuleContract> ringfenceRules = authorizationData.RingfenceRules;
        if (ringfenceRules != null && ringfenceRules.Count > 0)
        {
          Log.Info(string.Format("{0} Ringfence Rules are received.", ringfenceRules.Count));
        }

        string proxyAutoConfig = authorizationData.ProxyAutoConfigUrl;
        if (!string.IsNullOrEmpty(proxyAutoConfig))
        {
          // Inserts an empty word when the proxy config persists and "not" when it does not,
          // giving "will persist" or "will not persist".
          string willItPersist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
          Log.Info($"Proxy Auto Config '{proxyAutoConfig}' is received." +
            $" It will {willItPersist} persist.");
        }

        string trustedNetworkCheck = authorizationData.TrustedNetworkCheckDnsSuffix;
        if (!string.IsNullOrEmpty(trustedNetworkCheck))
        {
          Log.Info(string.Format("Trusted Network Check for DNS Suffix '{0}' is received.", trustedNetworkCheck));
        }

        if (authorizationData.ClientSettings != null)
        {
          Log.Info($"Client settings received: {authorizationData.ClientSettings}");
        }

        if (authorizationData.ProfileSettings != null)
        {
          Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
        }

        if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
        {
          Log.Info("Custom help URL received: " + authorizationData.HelpUrl);
        }

        this._tokenProvider.AuthorizationData = authorizationData;
      }
      else
      {
        // With no tokens, forced profile settings still reach listeners when both
        // ControlledByAdmin and Force are set; otherwise nothing is stored.
        ProfileSettingsContract profileSettings = authorizationData.ProfileSettings;
        if (profileSettings != null && profileSettings.ControlledByAdmin && profileSettings.Force)
        {
          Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
          // Listeners are awaited without capturing the synchronization context.
          await AsyncEvent.InvokeAsync(this.OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
        }
      }

      // Runs after both branches, so a returned claims token replaces the stored one even when no
      // entitlement tokens came back.
      if (authorizationData.ClaimsToken != null)
      {
        this._tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
      }

      return authorizationData;
    }

    /// <summary>
    /// Returns false without contacting the controller when there is no claims token or its
    /// distinguished name is empty, and marks the claims token as expired in that case.
    /// </summary>
    public bool UpdateVpnCertificate()
    {
      Log.Info("Retrieving VPN certificate.");
      // The null-conditional makes a missing claims token behave the same as an empty
      // distinguished name.
      string claimsDistinguishedName = this._tokenProvider.ClaimsToken?.Info.DistinguishedName;
      if (string.IsNullOrEmpty(claimsDistinguishedName))
      {
        this._tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        return false;
      }
      if (!this.RetrieveVpnCertificate())
      {
        Log.Warn("RetrieveVpnCertificate failed");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Relies on UpdateVpnCertificate having checked the claims token, since it dereferences it
    /// directly.
    /// </summary>
    private bool RetrieveVpnCertificate()
    {
      string claimsDistinguishedName = this._tokenProvider.ClaimsToken.Info.DistinguishedName;
      // The storage name combines the controller URL with the claims distinguished name, so each
      // controller and user pair gets its own stored certificate.
      string certificateStorageName = ControllerCertificate.CreateCertificateStorageName(this._coreApi.ControllerUrl, claimsDistinguishedName);
      return this._certificateProvider.RetrieveVpnCertificate(this, this._secureStorage, certificateStorageName);
    }

    /// <summary>
    /// Common tail of every successful authentication: store any new on-boarding cookie, copy a
    /// password warning into the response, save the authentication data, then start a device claims
    /// update.
    /// </summary>
    private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
    {
      // Only when the caller had no key, one is derived from the CA, the username in the returned
      // claims token and the device info; if that is also null the cookie is not stored.
      onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(this._certificateProvider.CaCertificate, authenticationData.ClaimsToken.Info.Username, this._systemInformationProvider.DeviceInfo);
      PostAuthenticationResponse postAuthenticationResponse = new PostAuthenticationResponse();

      // A cookie is stored only when the controller sent one and a key exists.
      if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
      {
        Log.Info("A new on-boarding cookie received, storing");
        this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
      }

      if (authenticationData.PasswordWarning != null)
      {
        Log.Info("Password expiration warning received.");
        postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
      }

      Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
        $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
        $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
      // Authentication data is stored before the device claims update starts, so the update works
      // against the new state.
      this._tokenProvider.AuthenticationData = authenticationData;

      // The download lambda captures the claims token from this response instead of reading the
      // token provider later.
      await this.RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums, scriptsToDownload => this._coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));
      return postAuthenticationResponse;
    }

    /// <summary>
    /// Refreshes the current claims token, retrying once after a successful CA migration.
    /// </summary>
    public ClaimsToken RefreshClaimsToken()
    {
      try
      {
        return this._coreApi.RefreshClaimsToken(this._tokenProvider.ClaimsToken);
      }
      catch (CertificateInvalidException e) when (e is { InvalidCa: true } && this.MigrateNextCaCertificate())
      {
        // The when-filter runs the migration itself; if it returns false the filter fails and the
        // original exception propagates unchanged. A failure of this retry also propagates.
        return this._coreApi.RefreshClaimsToken(this._tokenProvider.ClaimsToken);
      }
    }

    /// <summary>
    /// Tries to find the next CA certificate stored in the secure storage and to migrate
    /// to it. If it succeeds and the next CA certificate was populated, the controller API,
    /// the certificate provider and the secure storage use it from now.
    /// </summary>
    /// <returns>True if the next CA certificate was found and the migration succeeded.</returns>
    public bool MigrateNextCaCertificate()
    {
      // Uses the controller URL the core API currently holds, so the lookup is per controller.
      ControllerUrl controllerUrl = this._coreApi.ControllerUrl;
      Log.Info(string.Format("SSL certificate of controller '{0}' was not accepted. Trying the next" +
                             " CA certificate stored in the system.", controllerUrl.Url.Host));
      // The next CA is looked up by URL authority (host plus port), not by host alone.
      string nextCaCertificate = this._secureStorage.FetchNextCaCertificate(controllerUrl.Url.Authority);
      if (string.IsNullOrEmpty(nextCaCertificate))
      {
        // Without a next CA, the force-update state is set to NoUpdate before reporting failure.
        this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info("No next CA certificate found.");
        return false;
      }

      // The core API switches to the next CA first, so every request after this uses the new
      // certificate.
      this._coreApi.Initialize(controllerUrl, nextCaCertificate);
      Log.Info("Next CA certificate is in use. Migrating storage.");
      // This must run while _certificateProvider.CaCertificate still holds the old CA. Both this
      // call and the prefix on the next line read the old value, and the assignment below overwrites it.
      this.MigrateProfilesCaFingerprints(nextCaCertificate);
      string currentOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(this._certificateProvider.CaCertificate);
      string nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
      this._secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Authority, currentOnBoardingPrefix, nextOnBoardingPrefix);
      // Only after storage migration is the provider's CA replaced, and VpnCert is recorded as the
      // force-update state, unlike the NoUpdate on the failure path.
      this._certificateProvider.CaCertificate = nextCaCertificate;
      this._certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
      return true;
    }

    /// <summary>
    /// Returns true only when the core API produced a non-null seed; connection and HTTP errors are
    /// logged and turn into false, and other exceptions propagate.
    /// </summary>
    public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
    {
      Log.Info($"Initializing OTP seed for {providerId}");
      // The out value is cleared first so it is null on every false return.
      otpSeed = null;

      try
      {
        // A password is sent only for a credential provider; for other providers null is passed.
        otpSeed = this._coreApi.InitializeOtpSeed(this._tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
        if (otpSeed != null)
        {
          return true;
        }
      }
      catch (IOException e)
      {
        Log.Error(string.Format("Connection to controller during OTP seed initialization has failed. Reason: {0}", e.Message));
      }
      catch (HttpException e)
      {
        Log.Error(string.Format("Request to controller during OTP initialization has been rejected." +
          " Reason: (HTTP {0}) {1}", e.StatusCode, e.Message));
      }

      return false;
    }

    /// <summary>
    /// Unlike InitializeOtpSeed, failures are thrown as user-facing ErrorMessageException instead
    /// of returned as false.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
    {
      Log.Info("Initializing on-boarding OTP seed.");
      try
      {
        return this._coreApi.InitializeOnBoardingOtpSeed(provider, this._systemInformationProvider.DeviceInfo);
      }
      catch (CertificateInvalidException e) when (e is { InvalidCa: true } && this.MigrateNextCaCertificate())
      {
        // An exception from this retry leaves the try statement, so the IOException and
        // HttpException clauses below do not wrap it.
        return this._coreApi.InitializeOnBoardingOtpSeed(provider, this._systemInformationProvider.DeviceInfo);
      }
      catch (IOException e)
      {
        Log.Error(string.Format("Connection to controller during on-boarding OTP seed initialization" +
          " has failed. Reason: {0}", e.Message));
        // Connection failures show their own message to the user, while HTTP rejections below show
        // only the generic internal error.
        throw new ErrorMessageException(e.Message);
      }
      catch (HttpException e)
      {
        Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
    }

    /// <summary>
    /// Sends the on-boarding OTP, retrying once after CA migration, and returns the
    /// post-authentication response, or null when the user canceled while the request ran.
    /// </summary>
    public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
      Log.Info("Sending on-boarding OTP to controller.");
      try
      {
        // A push seed that asks for the password sends the provider's password in place of the
        // typed OTP, and only when the provider is a credential provider.
        if (seed is PushOtp {SendPassword: true} && identityProvider is CredentialProvider credentialProvider)
        {
          otp = credentialProvider.Credentials.Password;
        }

        // A RADIUS challenge carries its state to the controller; other seeds pass null.
        string radiusState = (seed as RadiusChallenge)?.State;

        AuthenticationData authenticationResponse;
        try
        {
          // Seeds without a timeout send 0.
          authenticationResponse = this._coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken, this._systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
        }
        catch (CertificateInvalidException e) when (e is { InvalidCa: true } && this.MigrateNextCaCertificate())
        {
          // Because this retry runs inside the outer try, an HttpException from it is still
          // handled by the outer catch.
          authenticationResponse = this._coreApi.OnBoardWithOtp(identityProvider, this._tokenProvider.ClaimsToken, this._systemInformationProvider.DeviceInfo, otp, radiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
        }

        // Computed after the call, so after a CA migration the key is based on the new CA.
        string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(this._certificateProvider.CaCertificate, identityProvider, this._systemInformationProvider.DeviceInfo);
        // When the user canceled, the cookie from the successful on-boarding is still kept, where
        // it has a key, so the next attempt can skip OTP. The caller gets null instead of a response.
        if (isCanceled())
        {
          Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but keeping the on-boarding cookie where it has a key.");
          if (onBoardingKey != null)
          {
            this._secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
          }
          return null;
        }

        Log.Info("Successfully on-boarded with OTP.");
        // The key passed here may be null, in which case HandlePostAuthenticationAsync derives one
        // from the returned username.
        PostAuthenticationResponse postAuthenticationResponse = await this.HandlePostAuthenticationAsync(authenticationResponse, onBoardingKey);
        
        // Discard the token from the provider as it has already been used to authenticate
        identityProvider.DiscardToken(false);
        return postAuthenticationResponse;
      }
      catch (HttpException e) when (e is not HttpPreconditionFailedException)
      {
        string extraMessage = null;
        if (e.StatusCode == 401)
        {
          // A 401 body is read as an authentication error; FailureType "Login" means the first
          // authentication has expired, so the token is discarded and the caller must log in
          // again.
          AuthenticationErrorContract errorContract = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
          if (errorContract.FailureType == "Login")
          {
            Log.Info("On-boarding OTP authentication has failed because the initial" +
              " authentication has expired.");
            identityProvider.DiscardToken(false);
            throw new OnBoardingLoginException();
          }

          // For other 401 failures the controller's message is kept and attached to the exception
          // thrown below.
          extraMessage = errorContract.Message;
        }

        string radiusState = (seed as RadiusChallenge)?.State;
        // With a non-empty RADIUS state, a 401 or 500 asks the caller to rebuild the challenge
        // instead of showing an error; for example a 500 with state set ends here, while a 500
        // without state continues.
        if (!string.IsNullOrEmpty(radiusState) && e.StatusCode is 401 or 500)
        {
          throw new RadiusReinitializeException(e, extraMessage);
        }

        Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

        // Statuses the helper does not classify as invalid input are rethrown as is, keeping the
        // original stack trace.
        if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
        {
          throw;
        }

        // The user message depends on the seed kind, push or FIDO2, and always reports invalid
        // input here.
        string message = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, isInvalidInput: true);
        throw new ErrorMessageException(message, extraMessage);
      }
    }

    /// <summary>
    /// Not an async method, so every exception below is thrown from the call itself, not stored in
    /// the returned Task.
    /// </summary>
    public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
    {
      Log.Info($"Sending OTP pin to controller. {info}");
      // Fails fast with a connection error when the core API has not been initialized.
      if (!this._coreApi.IsInitialized)
      {
        throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
      }

      // When the password is to be sent, the OTP becomes the credential provider's password or,
      // for any other provider, the fixed string "push".
      if (info.SendPassword)
      {
        if (identityProvider is CredentialProvider credentialProvider)
        {
          info.Otp = credentialProvider.Credentials.Password;
        }
        else
        {
          info.Otp = "push";
        }
      }

      try
      {
        ClaimsToken claimsToken = this._coreApi.GetOtpAuthenticationClaimsToken(this._tokenProvider.ClaimsToken, info);
        // Cancellation is checked before the null check, so a valid token is dropped and the call
        // still completes normally.
        if (isCanceled())
        {
          Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
          return Task.CompletedTask;
        }

        if (claimsToken != null)
        {
          Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
          this._tokenProvider.ClaimsToken = claimsToken;
          return Task.CompletedTask;
        }

        // A null token without cancellation is reported as an internal error.
        throw new ErrorMessageException(DisplayMessages.InternalError);
      }
      catch (IOException e)
      {
        Log.Error(string.Format("Connection to controller during OTP authentication has failed. Reason: {0}", e.Message));
        throw new ErrorMessageException(e.Message);
      }
      catch (HttpException e)
      {
        string extraMessage = null;
        if (e.StatusCode == 401)
        {
          // Only a 401 body is parsed, here as a REST error, to supply the extra message.
          RestErrorContract restError = Serializer.ToObject<RestErrorContract>(e.Body);
          extraMessage = restError.Message;
        }

        // A non-null challenge state means a RADIUS exchange; a 401 or 500 then asks the caller to
        // re-create the challenge.
        bool recreateChallenge = info.State != null;
        if (recreateChallenge && e.StatusCode is 401 or 500)
        {
          throw new RadiusReinitializeException(e, extraMessage);
        }

        Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
        // All other HTTP failures become a user message chosen from the push and FIDO2 flags and
        // whether the status counts as invalid input.
        bool isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

        string errorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput);
        throw new ErrorMessageException(errorMessage, extraMessage);
      }
      catch (InvalidClaimsTokenException e)
      {
        Log.Warn("Claims token update failed: " + e.Message);
        throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
      }
    }

    /// <summary>
    /// Returns true only when a new claims token is stored; every other path returns false with
    /// errorMessage set.
    /// </summary>
    public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
    {
      Log.Info($"Sending Password to controller. {info}]");
      errorMessage = null;
      if (!this._coreApi.IsInitialized)
      {
        errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
        return false;
      }

      try
      {
        ClaimsToken claimsToken = this._coreApi.GetEnterPasswordClaimsToken(this._tokenProvider.ClaimsToken, info);
        if (claimsToken != null)
        {
          Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
          this._tokenProvider.ClaimsToken = claimsToken;
          return true;
        }

        // A null token from the controller falls through to the shared false return with an
        // internal-error message.
        errorMessage = new ErrorMessage(DisplayMessages.InternalError);
      }
      catch (HttpException e)
      {
        Log.Error(string.Format("Request to controller during Password authentication has been rejected. " +
          "Reason: (HTTP {0}) {1}", e.StatusCode, e.Message));
        string errorMessageString = DisplayMessages.InternalError;
        // Invalid-input statuses get a message for the kind of credential used, checked in this
        // order: a non-empty SAML token, then signed data, then a plain password; other statuses
        // keep the internal-error message.
        if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
        {
          if (!string.IsNullOrEmpty(info.SamlToken))
          {
            errorMessageString = DisplayMessages.SamlFailed;
          }
          else if (info.SignedData != null)
          {
            errorMessageString = DisplayMessages.CertificateFailed;
          }
          else
          {
            errorMessageString = DisplayMessages.InvalidPassword;
          }
        }

        errorMessage = new ErrorMessage(errorMessageString);
      }
      catch (IOException e)
      {
        Log.Error(string.Format("Connection to controller during Password authentication has failed. Reason: {0}", e.Message));
        // Connection failures show the exception's own message.
        errorMessage = new ErrorMessage(e.Message);
      }
      catch (InvalidClaimsTokenException e)
      {
        Log.Warn("Claims token update failed: " + e.Message);
        errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
      }
      return false;
    }

    /// <summary>
    /// Uploads the zip with the current claims token and deletes the file afterwards whether the
    /// upload succeeds or throws.
    /// </summary>
    public async Task UploadLogsAsync(string id, string hostname, string zipPath)
    {
      try
      {
        await this._coreApi.UploadLogsAsync(this._tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
      }
      finally
      {
        // File.Delete does not throw when the file is already gone, so a missing zip does not
        // replace an upload exception.
        File.Delete(zipPath);
      }
    }

    /// <summary>
    /// Signs the given RSA public key with the current claims token and returns the result from the
    /// core API.
    /// </summary>
    public string SignVpnCertificate(string rsaPublicKey)
    {
      return this._coreApi.SignVpnCertificate(this._tokenProvider.ClaimsToken, rsaPublicKey);
    }

    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
      return this._coreApi.GetCaCertificate(controllerUrl);
    }

    /// <summary>
    /// Asks the controller for its next CA using the current claims token; compare
    /// MigrateNextCaCertificate, which reads the next CA from secure storage.
    /// </summary>
    public string GetNextCaCertificate()
    {
      return this._coreApi.GetNextCaCertificate(this._tokenProvider.ClaimsToken);
    }

    public void Logout()
    {
      this._coreApi.Logout(this._tokenProvider.ClaimsToken);
    }

    /// <summary>
    /// Created in the constructor and owned by this class; CleanUp, ResetConnection and the
    /// initialize calls act on it directly.
    /// </summary>
    private readonly ControllerCoreApi _coreApi;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ISecureStorage _secureStorage;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ISystemInformationProvider _systemInformationProvider;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ICertificateProvider _certificateProvider;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private ITokenProvider _tokenProvider;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private Setup.Setup _setup;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private IDeviceClaimsHandler _deviceClaimsHandler;

    /// <summary>
    /// Null until RunDeviceClaimsUpdateAsync runs, and replaced by each later authentication.
    /// </summary>
    private List<OnDemandClaimContract> _onDemandClaims;

    /// <summary>
    /// Set together with the on-demand claims and reused by scheduled device claim updates.
    /// </summary>
    private List<DeviceScriptChecksumContract> _deviceScriptChecksums;
  }
}
