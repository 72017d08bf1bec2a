/*
 * Keeps one gateway's control channel connected and in step with the client's tokens, driven by
 * repeated Process calls that run only when the reconnect retry timer has timed out. Each pass
 * creates or replaces the control channel client, logs in, sends token updates and forwards
 * unreachable-site lists. Requests are begun and then polled on later passes rather than awaited.
 * Token events only set flags (pending action, incoming-token marker, wait for a claims token)
 * that the next pass reads, and exceptions from a pass turn into token refreshes, timer resets or
 * a halted timer. Dispose removes the event subscriptions and disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

public class GatewayLogic : IGatewayLogic
{
    private IControlChannelClient? _controlChannelClient;
    private IControlChannelRequestHandler? _loginRequestHandler;
    private IControlChannelRequestHandler? _updateTokensRequestHandler;
    /// <summary>
    /// Set after a claims-token refresh is requested; ProcessApis holds back login until
    /// HandleClaimsTokenUpdated clears it.
    /// </summary>
    private bool _waitingClaimsTokenUpdate;
    /// <summary>
    /// Set by every accepted token event and cleared when a login or update request is built, so
    /// true after a request completes means newer tokens still need sending.
    /// </summary>
    private bool _hasIncomingTokenDuringRequest;
    /// <summary>
    /// Marks that the previous pass threw ClaimsTokenInvalidException; any pass that returns
    /// normally clears it, so a second such exception in a row halts retries instead of refreshing
    /// again.
    /// </summary>
    private bool _invalidClaimsTokenDetected;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;
    /// <summary>
    /// Gates every Process pass; restarted at the start of each pass and reset after results other
    /// than Failed and after most server rejections.
    /// </summary>
    private readonly RetryTimer _reconnectRetryTimer;
    /// <summary>
    /// Delays sending a nonempty unreachable-site list; NotifySitesUnreachableUpdated can extend it
    /// while it runs.
    /// </summary>
    private readonly RetryTimer _unreachableSiteTimer;
    private readonly string _siteId;
    private readonly string _debugName;
    /// <summary>
    /// Starts as Login so the first pass with a connected channel logs in.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;
    /// <summary>
    /// Latest list waiting to be sent; null means nothing is pending, while an empty list is still
    /// sent.
    /// </summary>
    private IEnumerable<string>? _pendingUnreachableSites;
    private readonly object _controlChannelDisposeLock = new();

    public bool IsConnected { get; private set; }
    /// <summary>
    /// True while disconnected, while a login or update is pending, or while a site list waits;
    /// connected with action Nothing and no list gives false.
    /// </summary>
    public bool NeedsUpdate => !(IsConnected && _tokenAction == TokenActions.Nothing) || _pendingUnreachableSites != null;
    public string GatewayName { get; }
    /// <summary>
    /// The three event subscriptions made here last until Dispose removes them.
    /// </summary>
    public GatewayLogic(
        string siteId,
        string gatewayName,
        string debugName,
        IControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer,
        RetryTimer increasingRetryTimer,
        RetryTimer unreachableSiteTimer)
    {
        _siteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;
        _tokenProvider = tokenProvider;
        _controlChannelFactory = controlChannelFactory;
        _reconnectRetryTimer = increasingRetryTimer;
        _unreachableSiteTimer = unreachableSiteTimer;
        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer = deviceTokenConsumer;
        _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
    }

    private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior) => _reconnectRetryTimer.TimeoutBehavior = behavior;
    /// <summary>
    /// Only queues a login; a later pass logs in again over the current channel if it is connected,
    /// without recreating it.
    /// </summary>
    public void ForceReconnect() => _tokenAction = TokenActions.Login;

    public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
    {
        // Replaces any list not yet sent.
        _pendingUnreachableSites = siteNames;

        // While the timer runs (Normal), each new list adds buffer so a burst of updates postpones
        // the send; an inactive timer is started later by ProcessApis.
        if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
        {
            _unreachableSiteTimer.AddTimeoutBuffer(3);
        }
    }

    /// <summary>
    /// Drops any update request in flight so the next one is built with the newest tokens, and
    /// turns Nothing into Update; a pending Login is kept because a login sends all three tokens.
    /// </summary>
    private void NewTokenArrived()
    {
        _hasIncomingTokenDuringRequest = true;
        _updateTokensRequestHandler = null;

        if (_tokenAction != TokenActions.Login)
        {
            _tokenAction = TokenActions.Update;
        }
    }

    private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
    {
        if (authenticationData is null) return;

        Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
        NewTokenArrived();
        // Cleared after NewTokenArrived so a login held back since a refresh request can go ahead
        // on the next pass.
        _waitingClaimsTokenUpdate = false;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        // Expired entitlement tokens are not forwarded; the work is synchronous and a completed
        // task is returned.
        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired) return Task.CompletedTask;

        Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
        NewTokenArrived();

        return Task.CompletedTask;
    }

    private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        // The event is dropped, not queued, while entitlement tokens are expired or missing; later
        // logins and updates still read the current device claims.
        if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.Expired or TokenValidity.Missing)
        {
            Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
            return;
        }

        Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
        NewTokenArrived();
    }

    public void Dispose() => CleanUp();

    /// <summary>
    /// Sets the action to Nothing and clears the wait flag; IsConnected is left unchanged.
    /// </summary>
    private void CleanUp()
    {
        DisposeControlChannel();
        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
        _waitingClaimsTokenUpdate = false;
        _tokenAction = TokenActions.Nothing;
    }

    /// <summary>
    /// Both handlers are cleared even with no client, so no later pass polls a request of a
    /// disposed channel. The factory is cleaned up before the client is disposed, and under the
    /// lock a second caller finds the client already null.
    /// </summary>
    private void DisposeControlChannel()
    {
        lock (_controlChannelDisposeLock)
        {
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;

            if (_controlChannelClient == null) return;

            Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
            _controlChannelFactory.CleanUp();
            _controlChannelClient.Dispose();
            _controlChannelClient = null;
        }
    }

    /// <summary>
    /// The timer is restarted before the pass, so a failing or throwing pass is retried only after
    /// it expires again.
    /// </summary>
    public void Process(Time currentTime)
    {
        if (!_reconnectRetryTimer.HasTimedOut(currentTime)) return;

        try
        {
            _reconnectRetryTimer.RestartTimer(currentTime);
            var result = ProcessInternal(currentTime);
            // Reached only when the pass did not throw, so invalid-claims exceptions count as
            // consecutive only with no normal pass between them.
            _invalidClaimsTokenDetected = false;

            if (result != ProcessResult.Failed)
            {
                _reconnectRetryTimer.Reset();
                // Continue and Aborted reset the timer but leave IsConnected as it is; Success sets
                // it to whether the channel is live.
                if (result == ProcessResult.Success)
                {
                    // ProcessApis also returns Success while the channel is still connecting, so
                    // this can be false after a successful pass.
                    IsConnected = _controlChannelClient?.Connection == Connection.Connected;
                }
                return;
            }
        }
        catch (ClaimsTokenInvalidException claimsTokenInvalid)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {claimsTokenInvalid.Message}."));
            // Second invalid claims token in a row: the reconnect timer is forced never to time
            // out, which stops further passes.
            if (_invalidClaimsTokenDetected)
            {
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            else
            {
                _invalidClaimsTokenDetected = true;
                Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                // Login is re-queued only when the provider accepts the refresh, and then it waits
                // for the new claims token.
                if (_tokenProvider.RefreshClaimsToken(claimsTokenInvalid.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
        }
        catch (NewClaimsTokenRequiredException claimsTokenRequired)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {claimsTokenRequired.Message}. Will try to refresh."));
            _reconnectRetryTimer.Reset();
            // Only a true result from UpdateTokenId re-queues login, held back until the new
            // claims token arrives.
            if (_tokenProvider.UpdateTokenId(claimsTokenRequired.TokenId, 0))
            {
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
        }
        catch (NewEntitlementTokenRequiredException newEntitlementToken)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{newEntitlementToken.Message}."));
            _reconnectRetryTimer.Reset();
            // The action is not changed here; a new entitlement token arrives through
            // HandleEntitlementTokensUpdatedAsync, which queues an update.
            _tokenProvider.UpdateTokenId(newEntitlementToken.TokenId, 0);
        }
        catch (ApiVersionIncompatibleException incompatibleException)
        {
            Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{incompatibleException.Message}'."));
            // An incompatible API version halts further passes the same way as a repeated invalid
            // claims token.
            ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
        }
        catch (SessionNotFoundException)
        {
            Log.Warn(_debugName.CreateCallerLog("Session not found."));
            _reconnectRetryTimer.Reset();
            // A fresh login is queued at once with the current claims token, and any earlier wait
            // for a new one is dropped.
            _tokenAction = TokenActions.Login;
            _waitingClaimsTokenUpdate = false;
        }
        catch (System.IO.IOException connectFailed)
        {
            // The channel is kept; the next pass checks its Connection state and replaces it if
            // Disconnected.
            Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{connectFailed.Message}'."));
        }
        catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
        }

        // Reached on Failed and after every caught exception.
        IsConnected = false;
    }

    /// <summary>
    /// An expired claims or entitlement token fails the pass before any network work. A
    /// Disconnected channel is disposed and a new one is created in the same pass, starting with no
    /// handlers and a pending login.
    /// </summary>
    private ProcessResult ProcessInternal(Time currentTime)
    {
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired) return ProcessResult.Failed;

        if (_controlChannelClient?.Connection == Connection.Disconnected)
        {
            Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
            DisposeControlChannel();
        }

        if (_controlChannelClient != null) return ProcessApis(currentTime);

        Log.Info(_debugName.CreateCallerLog("Creating a new connection."));

        IControlChannelClient controlChannelClient;
        try
        {
            // An IOException here fails the pass and leaves _controlChannelClient null, so the
            // next pass tries again.
            controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
        }
        catch (System.IO.IOException e)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
            return ProcessResult.Failed;
        }

        _controlChannelClient = controlChannelClient;
        _loginRequestHandler = null;
        _updateTokensRequestHandler = null;
        _tokenAction = TokenActions.Login;

        return ProcessApis(currentTime);
    }

    private bool ControlChannelConnected() =>_controlChannelClient?.Connection == Connection.Connected;

    /// <summary>
    /// Steps run in order: login, token update, unreachable sites, each only when the earlier step
    /// leaves the matching action. A request still pending returns Continue and is polled again on
    /// a later pass.
    /// </summary>
    private ProcessResult ProcessApis(Time currentTime)
    {
        if (!ControlChannelConnected()) return ProcessResult.Success;

        // Login is held back while a claims-token refresh is awaited.
        if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
        {
            var result = HandleLoginRequest(_controlChannelClient!);

            switch (result)
            {
                // Aborted (expired entitlement token sent for renewal) goes on like Success; with
                // no token arrived since the last request began, the action becomes Nothing, so
                // the renewed token later goes out as an update.
                case ProcessResult.Aborted:
                    break;
                case ProcessResult.Failed:
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    return result;
                case ProcessResult.Success:
                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                    break;
                // Continue (request pending, or no claims token yet) returns with Login still
                // pending.
                default:
                    return result;
            }

            // A token that arrived after the login request was built is not in it, so an update
            // follows in the same pass.
            if (!_hasIncomingTokenDuringRequest)
            {
                _tokenAction = TokenActions.Nothing;
                return result;
            }

            _tokenAction = TokenActions.Update;
        }

        if (_tokenAction == TokenActions.Update)
        {
            var result = HandleUpdateTokensRequest(_controlChannelClient!);

            switch (result)
            {
                // Aborted means no unexpired token was available; the action is cleared as after a
                // successful update.
                case ProcessResult.Aborted:
                    break;
                case ProcessResult.Failed:
                    Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    return result;
                case ProcessResult.Success:
                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    // Tokens arrived during this update; Continue keeps Update pending so the next
                    // pass sends them.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                    break;
                default:
                    return result;
            }

            _tokenAction = TokenActions.Nothing;
        }

        // Sites are sent only when no login or update is pending.
        if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
        {
            // A nonempty list waits: the first pass starts the timer, later passes return until it
            // times out. An empty list skips the wait and is sent at once.
            if (_pendingUnreachableSites.Any())
            {
                if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                {
                    _unreachableSiteTimer.RestartTimer(currentTime);
                    return ProcessResult.Success;
                }

                if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                {
                    return ProcessResult.Success;
                }
            }

            Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
            // Sending is begun, not awaited; the list is cleared and the timer reset whether or
            // not delivery succeeds.
            _controlChannelClient!.BeginSendUnreachableSites(_pendingUnreachableSites);
            _pendingUnreachableSites = null;
            _unreachableSiteTimer.Reset();

        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// An entitlement token for this site that expired by local time is sent for renewal and the
    /// login aborted; with no token the comparison is false and login goes ahead. Otherwise the
    /// handler is created once and polled each pass, and cleared once its result is taken, so a
    /// later login begins a new request.
    /// </summary>
    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
        var entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
        if (entitlementTokenInfo?.ExpirationTime < DateTime.Now)
        {
            Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
            _reconnectRetryTimer.Reset();
            _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId, 0);
            return ProcessResult.Aborted;
        }

        if (_loginRequestHandler == null) _loginRequestHandler = CreateLoginRequest(controlChannelClient);
        // With no claims token, login is skipped and reported as Continue, which leaves the Login
        // action pending for a later pass.
        if (_loginRequestHandler == null) return ProcessResult.Continue;
        if (!_loginRequestHandler.ResultCollected()) return ProcessResult.Continue;

        var loginRequestHandler = _loginRequestHandler;
        _loginRequestHandler = null;

        return loginRequestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    /// <summary>
    /// No request is begun without a claims token; a null device claims or entitlement token is
    /// passed on as it is.
    /// </summary>
    private IControlChannelRequestHandler? CreateLoginRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (claimsToken == null)
        {
            _loginRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Logging in."));
        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
    }

    /// <summary>
    /// Polled like the login, but with nothing to send it reports Aborted instead of Continue,
    /// letting ProcessApis clear the Update action.
    /// </summary>
    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
        if (_updateTokensRequestHandler == null) _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
        if (_updateTokensRequestHandler == null) return ProcessResult.Aborted;
        if (!_updateTokensRequestHandler.ResultCollected()) return ProcessResult.Continue;

        var updateTokensRequestHandler = _updateTokensRequestHandler;
        _updateTokensRequestHandler = null;

        return updateTokensRequestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    private IControlChannelRequestHandler? CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
    {
        // Expired claims or entitlement tokens are left out; the update is skipped only when all
        // three are null.
        var claimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ? null : _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken = _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired ? null : _tokenProvider.GetEntitlementToken(_siteId);

        if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
        {
            _updateTokensRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Updating tokens."));
        _hasIncomingTokenDuringRequest = false;

        return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
    }

    /// <summary>
    /// The next request ProcessApis should send; token events raise Nothing to Update but never
    /// replace Login.
    /// </summary>
    private enum TokenActions
    { 
        Nothing,
        Login,
        Update
    }
}
