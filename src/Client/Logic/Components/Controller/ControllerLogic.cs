/*
 * Runs the client's periodic exchange with the controller, and keeps a token-update state machine
 * and certificate checks between passes. ProcessAsync does nothing until the controller retry
 * timer fires. It then runs one InternalProcessAsync pass and resets the timer only if that pass
 * succeeds. `_tokenUpdateStatus` is moved both by the Should* checks' callers and by callbacks
 * handed to user-action consumables for token renewal and MFA. So its value can change between
 * passes without ProcessAsync running. Certificate trouble is handled by flipping the certificate
 * provider's force-update flag rather than by throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// Current step of the claims/entitlement token flow. Callbacks move it, for example: a new
    /// claims token sets UpdateEntitlement, an MFA expiry sets UpdateClaimsToken, and a finished
    /// renewal sets UpdateClaimsToken.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    private readonly Types.ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;

    private ProviderHandler _providerHandler;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public event LogoutDelegate OnLogout;
    public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

    private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
    /// <summary>
    /// Read by ShouldCheckNextCaCertificate. Set back to true whenever a new claims token arrives,
    /// so the next-CA check is done again after each renewal.
    /// </summary>
    private bool _checkNextCaCertificate = true;

    public ControllerLogic(Types.ControllerUrl controllerUrl,
        IdentityProvider identityProvider,
        ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic,
        ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider,
        ISiteStatusProvider siteStatusProvider,
        int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;

        _tokenProvider = tokenProvider;
        // Both validities start as Valid, so ShouldUpdateEntitlementToken and the expiry checks do
        // not block before any token has been judged.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);

        _certificateProvider = certificateProvider;
    }

    public async Task DisposeAsync()
    {
        try
        {
            Log.Info("Logging out from controller.");

            // Logout runs on a thread-pool task and is awaited for at most 3 seconds. WaitAsync
            // then throws TimeoutException but does not cancel the running Logout call.
            await Task.Run(() => _controllerApi.Logout()).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

            Log.Debug("Logout successful.");
        }
        catch (TimeoutException)
        {
            Log.Info("Logout timed out after 3 seconds.");
        }
        catch (Exception e)
        {
            Log.Info($"Logout failed. Reason: {e.Message}");
        }
        Log.Debug("Cleaning up controller API.");

        // Both catches swallow their exceptions, so cleanup runs whether logout succeeded, timed
        // out or failed.
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");

        _controllerRetryTimer.Reset();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted before the pass, so any exception caught below leaves it
            // armed and the next attempt waits for it. Reset is reached only when the pass
            // completes.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            await InternalProcessAsync(currentTime);

            _controllerRetryTimer.Reset();
        }

        catch (CertificateInvalidException e) when (e.InvalidCa)
        {
            // Each invalid-CA failure flips the flag, so consecutive failures alternate between
            // CAs. For example, NoUpdate becomes NextCaCert after the first failure and goes back
            // to NoUpdate after the second.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException e)
        {
            // This is the only case that propagates to the caller, wrapped as an API-version
            // error. Every other listed error is logged and retried when the timer next fires.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOErrorMessageException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (HttpInternalServerError e)
        {
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e.ToString()}");
        }
    }

    private void InitializeProviderHandler()
    {
        // Created lazily on first use and then reused for later calls.
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // Providers that need no UI action refresh the claims token directly. The others go
        // through a user-driven renewal started by InitiateTokenRenewalAsync.
        _tokenUpdateStatus = !_identityProvider.RequireUiAction ? TokenUpdateStatus.UpdateClaimsToken : TokenUpdateStatus.StartTokenRenewal;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

        // WaitingForMfa makes TokenRenewalOngoingOrWaitingForMfa true, which blocks VPN
        // certificate updates until a callback changes the status.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);

        // The consumable's callbacks decide what happens next. A new token goes to
        // HandleNewClaimsTokenAsync, an expired MFA request retries the claims update, an error
        // logs out with an internal-error message, and a failover raises
        // OnCollectiveFailoverTriggeredAsync.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsTokenAsync, HandleAuthenticationForMfaExpired, () =>
        {
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
        }, async () =>
        {
            await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
        }));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
    {
        // Without a password warning, any pending password-expiration requests are removed. With
        // one, the warning is passed on with its expiry.
        if (authResponse.PasswordWarning == null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
        }

        // A fresh claims token moves the flow on to the entitlement update.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;

        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization runs only once, and only when both a controller URL and a CA certificate
        // are available.
        return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Entitlements are fetched only with an initialized API and a claims token that is
        // currently Valid.
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        // A VPN certificate is fetched when it is missing or a forced update is requested. This
        // requires a claims token that is present and not expired, and no renewal or MFA in
        // progress.
        return _controllerApi.IsInitialized
               && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
               && _tokenProvider.ClaimsToken != null
               && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
               && !TokenRenewalOngoingOrWaitingForMfa();
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // Device claims updates are skipped while the site is suspended or the claims token has
        // expired, even if the timer has fired.
        return !_siteStatusProvider.Suspended
               && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
               && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ResetDeviceClaimUpdateTimer()
    {
        _updateDeviceClaimsRetryTimer.Reset();
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // The status is marked ongoing before the consumable is queued, so VPN updates are blocked
        // in the meantime. The consumable's callback later switches the status to
        // UpdateClaimsToken.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }
}
