using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// Set while the user was asked to renew the sign-in, so the outcome of the next sign-in goes
    /// back to that request.
    /// </summary>
    private bool _renewalRequested;

    /// <summary>
    /// One pass of the token steps, in this order: connect, move to the next CA after a rejected
    /// one, follow the token notices, refresh or renew the claims token, fetch the entitlement
    /// tokens, the VPN certificate and the next CA certificate, update the device claims and upload
    /// logs a gateway asked for. Failures that retrying may fix are left to ProcessAsync.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            Log.Info($"Connecting to controller '{_controllerUrl}'.");
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        if (_controllerApi.IsInitialized && _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            _controllerApi.MigrateNextCaCertificate();
        }

        FollowTokenValidity();

        if (ShouldRefreshClaimsToken())
        {
            RefreshClaimsToken();
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync().ConfigureAwait(false);
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            Log.Info("The claims token needs the user to sign in again.");
            InitializeProviderHandler();
            _renewalRequested = true;
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateEntitlementToken())
        {
            await UpdateEntitlementTokensAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
        }

        await UploadRequestedLogsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the token provider's validities into the next step, unless a renewal or MFA prompt is
    /// waiting for the user. An expired claims token is renewed, an expiring one refreshed; new
    /// entitlement tokens are fetched when they are not valid.
    /// </summary>
    private void FollowTokenValidity()
    {
        if (TokenRenewalOngoingOrWaitingForMfa() || _tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            return;
        }

        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && _tokenProvider.ClaimsToken?.Info.ExpirationTime <= DateTime.UtcNow)
        {
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        }

        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expired:
            case TokenValidity.Missing:
                UpdateOrRenewClaimsToken();
                return;
            case TokenValidity.Expiring:
                if (_tokenUpdateStatus != TokenUpdateStatus.UpdateClaimsToken)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                return;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate && _tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// A refresh the controller refuses falls back to a new sign-in.
    /// </summary>
    private void RefreshClaimsToken()
    {
        try
        {
            Log.Info("Refreshing the claims token.");
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
        catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
        {
            Log.Warn($"The claims token could not be refreshed. Will sign in again. Reason: {e.Message}");
            UpdateOrRenewClaimsToken();
        }
    }

    /// <summary>
    /// Signs in again with what the identity provider holds. An OTP the controller asks for goes
    /// to the user; a sign-in it no longer accepts becomes a renewal by the user.
    /// </summary>
    private async Task UpdateClaimsTokenAsync()
    {
        try
        {
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
            _renewalRequested = false;
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
            await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
            Log.Info("Claims token updated.");
            OnRefreshSelectedProfile?.Invoke();
        }
        catch (HttpPreconditionFailedException e)
        {
            var onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (onBoardingError.OtpRequired)
            {
                _renewalRequested = false;
                await HandleLoginMfaAsync(onBoardingError).ConfigureAwait(false);
                return;
            }

            Log.Warn($"On-boarding failed while updating the claims token. {onBoardingError.Message}");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingFailedError));
        }
        catch (Exception e) when (e is HttpUnauthorizedException or HttpSeeOtherException or InvalidClaimsTokenException)
        {
            Log.Warn($"The controller did not accept the sign-in. Reason: {e.Message}");
            _identityProvider.DiscardToken(discardCache: true);
            if (!_renewalRequested)
            {
                _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                return;
            }

            // The user's renewal request stays open and shows why the answer was not accepted.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(new ErrorMessage(RenewalFailedMessage())).ConfigureAwait(false);
        }
    }

    private string RenewalFailedMessage() => _identityProvider switch
    {
        SamlProvider => DisplayMessages.SamlFailed,
        CertificateProvider => DisplayMessages.CertificateFailed,
        _ => DisplayMessages.InvalidPassword
    };

    /// <summary>
    /// Losing every site, or the licence, signs the user out; a rejected claims token is renewed.
    /// </summary>
    private async Task UpdateEntitlementTokensAsync()
    {
        try
        {
            var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            if (authorizationData.Tokens.Count == 0)
            {
                Log.Warn("The controller granted no site. Signing out.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                return;
            }

            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        }
        catch (HttpLicenseException)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'. Signing out.");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError, 402));
        }
        catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
        {
            Log.Warn($"The controller did not accept the claims token. Reason: {e.Message}");
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        }
    }

    private async Task UploadRequestedLogsAsync()
    {
        if (_tokenProvider.SendLogs is not { } sendLogs)
        {
            return;
        }

        _tokenProvider.SendLogs = null;
        Log.Info($"Uploading the logs that '{sendLogs.DebugName}' asked for.");
        await _controllerApi.UploadLogsAsync(sendLogs.Id, sendLogs.Hostname, sendLogs.ZipPath).ConfigureAwait(false);
    }
}
