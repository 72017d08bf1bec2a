using System;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System.Diagnostics.CodeAnalysis;
using Shared.Communication;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// JsonRpc with minimal serialized exception objects
    /// </summary>
    public class NoStackTraceJsonRpc : JsonRpc
    {
        public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target)
        {
        }

        /// <summary>
        /// This Method builds the ErrorDetail Object. We wanted to extend serialization for error occurring during the "Handshake" because we don't
        /// want to construct a different error handling for "handshake" and general RPC
        /// </summary>
        /// <param name="request"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest? request, Exception exception)
        {
            // Get the "normal" error details
            var detail = base.CreateErrorDetails(request, exception);

            // Clear details
            detail.Data = null;

            return detail;
        }
    }

    /// <summary>
    /// EMP client is the Client Part of The Empower Protocol. It's a protocol which works in both directions between
    /// the UIs and the backend. It's based on JsonRpc. UIs are able to call methods in the backend and vice versa.
    /// Backend is the only component which's able to work on the backend. The Backend is also the only
    /// one,  which's able to forward calls to the right UI. For that it has access to a sessionId to identify
    /// a UI.
    /// </summary>
    public class EmpowerLiveApp : IDisposable
    {
        private object JsonRpcService { get; }
        private readonly JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

        /// <summary>
        /// Notification event that the connection is now closed.
        /// </summary>
        public event Action? OnDisconnect;

        /// <summary>
        /// EmpowerLiveApp creates The RPC Service and an EmpowerContractSender, which is sending all messages
        /// defined in the empower contract.
        /// </summary>
        /// <param name="communication"></param>
        /// <param name="statusProvider"></param>
        /// <param name="isWeb"></param>
        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", 
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so SystemTextJsonFormatter's reflection-based serialization is preserved at runtime.")]
        public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb)
        {
            // One fresh id per connection, shared by the incoming service and the outgoing logic
            // so both sides refer to the same client session.
            var clientSessionId = Guid.NewGuid();

            _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
            JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, clientSessionId);

            // Convert the communication into a stream and wrap it to support messages delimited by a newline character
            var clientStream = communication.AsStream(logTag: "EmpowerRpc");
            // The same stream is used for reading and writing; each JSON message is framed by a
            // newline.
            var rpcHandler = new NewLineDelimitedMessageHandlerWrapper(clientStream, clientStream, new SystemTextJsonFormatter());
            _jsonRpc = new NoStackTraceJsonRpc(rpcHandler, JsonRpcService)
            {
                ExceptionOptions = ExceptionSettings.UntrustedData,
                TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
            };
            // Subscribed before listening starts, so a disconnect that happens early still reaches
            // OnDisconnect.
            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            // The sender wraps the same JsonRpc instance that serves incoming calls, so requests
            // in both directions share one channel.
            var emsContractSender = new EmpowerContractSender(_jsonRpc);
            _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, emsContractSender, clientSessionId);
        }

        private void JsonRpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs? args)
        {
            // Stream errors and local disposal are expected ways for the link to end, so only
            // other reasons are logged as failures; a null args skips the warning but still raises
            // OnDisconnect.
            if (args is { Reason: not DisconnectedReason.StreamError and not DisconnectedReason.LocallyDisposed })
            {
                Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
            }

            OnDisconnect?.Invoke();
        }

        /// <summary>
        /// Start listing for remote procedure calls.
        /// </summary>
        public void Start()
        {
            // Incoming calls are handled only after this point; outgoing calls and ping depend on
            // the listener to read replies.
            _jsonRpc.StartListening();
        }
        
        /// <summary>
        /// * Invokes a "ping" RPC method with the configured timeout.
        /// 
        /// * If the RPC invocation timed out or the UI crashed before the timeout elapsed, then
        /// the invocation throws so we can catch and detect this event and return false.
        /// 
        /// * If the RPC invocation is successful, then we return the result of the UI.
        /// </summary>
        /// <returns>Whether the ping has succeeded, i.e. the UI is alive and the underlying RPC interface is still up.</returns>
        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", 
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        public async Task<bool> PingAsync(int timeoutMilliseconds)
        {
            try
            {
                // The token source is disposed when the call returns or throws, so each ping's
                // timer is released.
                using var timeoutSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
                // An empty object is sent so the call goes out with named parameters and no
                // arguments.
                return await _jsonRpc.InvokeWithParameterObjectAsync<bool>("ping", argument: new { }, cancellationToken: timeoutSource.Token);
            }
            catch (Exception)
            {
                // Any failure counts as a dead UI: timeout cancellation, a broken connection, a
                // remote error or a reply that cannot be read as bool.
                return false;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // The contract logic is disposed before the JsonRpc instance, which then raises
            // Disconnected with LocallyDisposed, so no warning is logged for a normal shutdown.
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            _jsonRpc.Dispose();
        }
    }
}
