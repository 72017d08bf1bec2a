/*
 * Builds gateway logic objects for a site from the current authorization data. CreateGatewayLogic
 * finds the entitlement token whose site name equals siteId, then the gateway with the requested
 * name. It returns null if the authorization data, the token or the gateway is missing. On a
 * match, it wires a ControlChannelFactory, configured with the site's API version and the shared
 * providers, together with two increasing retry timers into a new GatewayLogic.
 * GetNumberOfGateways uses the same token lookup to report how many gateways the site lists, or
 * zero.
 */
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory vpnCommunicationFactory;
        private readonly ITokenProvider tokenProvider;
        private readonly IDeviceClaimsTokenConsumer deviceTokenConsumer;
        private readonly ISiteStatusProvider siteStatusProvider;
        private readonly IRemedyConsumer remedyConsumer;
        private readonly LogPackageHandler logPackageHandler;

        public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory,
                                   ITokenProvider tokenProvider,
                                   IDeviceClaimsTokenConsumer deviceTokenConsumer,
                                   ISiteStatusProvider siteStatusProvider,
                                   IRemedyConsumer remedyConsumer,
                                   LogPackageHandler logPackageHandler)
        {
            this.vpnCommunicationFactory = vpnCommunicationFactory;
            this.tokenProvider = tokenProvider;
            this.deviceTokenConsumer = deviceTokenConsumer;
            this.siteStatusProvider = siteStatusProvider;
            this.remedyConsumer = remedyConsumer;
            this.logPackageHandler = logPackageHandler;
        }

        public IGatewayLogic CreateGatewayLogic(string siteId,
                                                string gatewayName,
                                                string debugName,
                                                ClientAppSource clientAppSource)
        {
            // The null-conditional turns missing AuthorizationData into a null token, which then
            // reaches the null check below.
            var entitlementToken = tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
            var targetGateway = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            // One check covers missing authorization data, no token for siteId, and no gateway
            // named gatewayName, so callers must handle null.
            if (targetGateway == null)
            {
                return null;
            }

            var controlChannelFactory = new ControlChannelFactory(
                                            entitlementToken.SiteInfo.ApiVersion,
                                            siteId,
                                            gatewayName,
                                            debugName,
                                            vpnCommunicationFactory,
                                            remedyConsumer,
                                            siteStatusProvider,
                                            tokenProvider,
                                            clientAppSource,
                                            logPackageHandler);
            // Each GatewayLogic gets its own new pair of timers, so no retry timer state is shared
            // between gateways. The quick timer is built with 1.0 and 30.0, and the idle timer
            // with 3.0 and 10.0.
            var quickRetryTimer = new RetryTimerIncreasing(1.0, 30.0, RetryTimer.Behavior.Inactive);
            var idleRetryTimer = new RetryTimerIncreasing(3.0, 10.0, RetryTimer.Behavior.Inactive);
            Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

            return new GatewayLogic(
                        siteId: siteId,
                        gatewayName: gatewayName,
                        debugName: debugName,
                        controlChannelFactory: controlChannelFactory,
                        tokenProvider: tokenProvider,
                        deviceTokenConsumer: deviceTokenConsumer,
                        increasingRetryTimer: quickRetryTimer,
                        unreachableSiteTimer: idleRetryTimer);
        }

        /// <summary>
        /// Returns 0 both when authorization data is absent and when no token matches siteId, so a
        /// zero can't tell these two cases apart.
        /// </summary>
        public int GetNumberOfGateways(string siteId)
        {
            var entitlementToken = tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

            if (entitlementToken == null)
            {
                return 0;
            }

            return entitlementToken.SiteInfo.Gateways.Count;
        }
    }
}
