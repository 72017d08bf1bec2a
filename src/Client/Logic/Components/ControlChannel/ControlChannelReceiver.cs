/*
 * Handles actions that the gateway pushes over the control channel for one site and turns each
 * into a change on the client side. Remedy requests are logged and forwarded to the remedy
 * consumer together with one shared property bag. Token revocation, token renewal and session
 * removal all end in a token id update on the token provider. Gateway relays and app updates first
 * look up the site's entitlement token, and stop with a warning when there is none. Log requests
 * save a log package in the background and hand the result to the token provider.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
    private string SiteId { get; }
    private string DebugName { get; }

    private IRemedyConsumer RemedyConsumer { get; }

    private ITokenProvider TokenProvider { get; }
    private ClientAppSource ClientAppSource { get; }
    private LogPackageHandler LogPackageHandler { get; }

    /// <summary>
    /// The same instance is passed with every remedy this receiver forwards, so all four remedy
    /// kinds share its state.
    /// </summary>
    private readonly ConsumableProperties _remedyProps = new ConsumableProperties();

    public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        SiteId = siteId;
        DebugName = debugName;
        RemedyConsumer = remedyConsumer;
        TokenProvider = tokenProvider;
        ClientAppSource = clientAppSource;
        LogPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// Replaces the site's gateway list with the relayed one and keeps the VPN protocol that is
    /// already on the token.
    /// </summary>
    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Info($"Gateway config relay is received by '{DebugName}'. {gatewayConfigRelay}");

        var entitlementToken = TokenProvider.GetEntitlementToken(SiteId);
        if (entitlementToken == null)
        {
            Log.Warn(DebugName.CreateCallerLog($"Could not find entitlement for site with id '{SiteId}'"));
            return;
        }

        var gateways = entitlementToken.SiteInfo.Gateways;
        if (!gateways.Any())
        {
            Log.Warn(DebugName.CreateCallerLog($"No gateways found for site with id '{SiteId}'. Cannot process gateway config relay."));
            return;
        }

        // All gateways in the entitlement token have the same configured VpnProtocol
        var vpnProtocol = gateways.First().VpnProtocol;
        var gatewayInformation = gatewayConfigRelay.Gateways;
        // The protocol must be read before clearing, because the first old gateway is its only
        // source. The token's list is then refilled in place: a relay of two gateways leaves
        // exactly those two, each with the old protocol. An empty relay leaves the site with no
        // gateways.
        gateways.Clear();
        gateways.AddRange(gatewayInformation.Select(gateway => new GatewayInfo
        {
            Host = gateway.Hostname,
            Name = gateway.Name,
            VpnProtocol = vpnProtocol,
            Weight = gateway.Weight
        }));

        // Called only after the list has been rebuilt, so the provider reacts to the new gateways.
        TokenProvider.GatewaysUpdated();
    }

    public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        Log.Info($"Display Message remedy action is received by '{DebugName}'. {displayMessage}");
        await RemedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        Log.Info($"OTP remedy action is received by '{DebugName}'. {otp}");
        await RemedyConsumer.ConsumeAsync(otp, _remedyProps);
    }

    public async Task HandleReasonAsync(RemedyReason reason)
    {
        Log.Info($"Reason remedy action is received by '{DebugName}'. {reason}");
        await RemedyConsumer.ConsumeAsync(reason, _remedyProps);
    }

    public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        Log.Info($"Password remedy action is received by '{DebugName}'. {enterPassword}");
        await RemedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{DebugName}'. Will update the token.");
        TokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{DebugName}'. Will update the token.");
        TokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved reason)
    {
        // The message carries no token id, so the id of the current claims token is used, and a
        // time left of zero is passed.
        var tokenId = TokenProvider.ClaimsToken.Info.TokenId;
        Log.Info($"Session removed for [{tokenId}] is received by '{DebugName}'. Will update the token if not logging out.");
        TokenProvider.UpdateTokenId(tokenId, 0);
    }

    public void HandleAppUpdate(AppsContract appsContract)
    {
        var entitlementToken = TokenProvider.GetEntitlementToken(SiteId);
        if (entitlementToken == null)
        {
            Log.Warn(DebugName.CreateCallerLog($"Could not find entitlement for site with id '{SiteId}'"));
            return;
        }

        var siteInfo = entitlementToken.SiteInfo;
        // The parsed apps replace the whole app list, and the site name from the entitlement token
        // labels them.
        ClientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Log.Info($"Sends logs received by '{DebugName}'.");
        // Runs in the background so the RPC call returns at once. The zip path is handed over
        // later by setting the SendLogs tuple; a failure to save the logs is logged.
        Task.Run(async () =>
        {
            // Nothing awaits this task, so any exception from saving has to be caught and logged
            // here.
            try
            {
                var zipPath = await LogPackageHandler.SaveLogsAsync().ConfigureAwait(false);
                TokenProvider.SendLogs = (DebugName, id, hostname, zipPath);
            }
            catch (Exception e)
            {
                Log.Error(DebugName.CreateCallerLog($"Could not save the logs to send. Reason: '{e.Message}'."));
            }
        });
    }
}
