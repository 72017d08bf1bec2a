/*
 * Builds the control channel for one site and gateway. It creates a receiver for incoming actions,
 * an RPC service that wraps it, a text message stream from the communication factory and a
 * JSON-RPC connection over that stream, and returns all of this as a client. It also creates a
 * status provider that forces a reconnect of the given gateway logic when the site drops. CleanUp
 * disposes that status provider, so it must not be called before CreateControlChannelClient has
 * run.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class ControlChannelFactory : IControlChannelFactory
{
    private int ApiVersion { get; }
    private string SiteId { get; }
    private string GatewayName { get; }
    private string DebugName { get; }
    private ITextMessageCommunicationFactory CommunicationFactory { get; }
    private ControlChannelReceiver _controlChannelReceiver;
    private IRemedyConsumer RemedyConsumer { get; }
    private ISiteStatusProvider SiteStatusProvider { get; }
    private ITokenProvider TokenProvider { get; }
    private ClientAppSource ClientAppSource { get; }

    private ControlChannelStatusProvider _controlChannelStatusProvider;
    private LogPackageHandler LogPackageHandler { get; }

    public ControlChannelFactory(
        int apiVersion,
        string siteId,
        string gatewayName,
        string debugName,
        ITextMessageCommunicationFactory communicationFactory,
        IRemedyConsumer remedyConsumer,
        ISiteStatusProvider statusProvider,
        ITokenProvider tokenProvider,
        ClientAppSource clientAppSource,
        LogPackageHandler logPackageHandler)
    {
        ApiVersion = apiVersion;
        SiteId = siteId;
        GatewayName = gatewayName;
        DebugName = debugName;
        CommunicationFactory = communicationFactory;
        RemedyConsumer = remedyConsumer;
        SiteStatusProvider = statusProvider;
        TokenProvider = tokenProvider;
        ClientAppSource = clientAppSource;
        LogPackageHandler = logPackageHandler;
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        Log.Debug(DebugName.CreateCallerLog($"Create control channel to '{GatewayName}'"));

        // The receiver gets the gateway name as its debug name, so its log messages name the
        // gateway rather than this factory's debug name.
        _controlChannelReceiver = new ControlChannelReceiver(SiteId, GatewayName, RemedyConsumer, TokenProvider, ClientAppSource, LogPackageHandler);
        var rpcTarget = new ControlChannelClientRpcService(_controlChannelReceiver);
        var serverStream = CommunicationFactory.CreateTextMessageCommunication(SiteId);
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(serverStream, "ControlChannelRpc", rpcTarget);

        var controlChannelClient = new ControlChannelClient(jsonRpc, ApiVersion, DebugName);

        // Starts reading the stream; the RPC target was attached when the connection was created,
        // so incoming calls reach the receiver.
        jsonRpc.StartListening();

        // Each call replaces the stored receiver and status provider, and CleanUp disposes only
        // the one stored last.
        _controlChannelStatusProvider = new ControlChannelStatusProvider(SiteId, DebugName, gatewayLogic, SiteStatusProvider);

        return controlChannelClient;
    }

    public void CleanUp()
    {
        _controlChannelStatusProvider.Dispose();
    }
}
