/*
 * Client half of a JSON-RPC control channel: it sends login, token-update and unreachable-sites
 * requests to the gateway and turns failures into typed exceptions. Each public Begin method
 * records token ids where it has them, builds a contract and hands it to BeginRequest.
 * BeginRequest stamps the API version, starts the call under a timeout and returns a request
 * handler at once. That handler is fed a bool result and an exception when the call ends. The
 * recorded token ids are shared state that ConvertFromErrorCode reads, so rejections name the
 * token last sent. A disconnect event or Dispose moves Connection to Disconnected, and nothing
 * sets it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient
    {
        /// <summary>
        /// Set to Connected only in the constructor and to Disconnected only in HandleDisconnect.
        /// </summary>
        public Connection Connection { get; private set; }

        /// <summary>
        /// The numbers must match the codes the gateway sends, because they are cast straight from
        /// the RPC error code; any other number falls to the default branch of the switch.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9
        }

        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;
        private readonly string _debugName;
        
        /// <summary>
        /// The last ids sent, read later when an error has to name the rejected token; a failure
        /// that arrives after a newer request carries the newer id.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
        {
            // The rpc is taken to be already connected when it is passed in.
            Connection = Connection.Connected;

            _apiVersion = apiVersion;
            _debugName = debugName;

            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
        }

        public void Dispose()
        {
            // Unhooking first keeps a Disconnected event raised during disposal away from the
            // handler; the direct call with null args then marks the channel disconnected without
            // logging a reason.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();

            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));

            // Stored before the request is sent so that an error response maps to these ids.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            
            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            // The server's bool value is not passed on; the handler reports only success or
            // failure.
            return BeginRequest<bool>("login", contract);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));

            // A null token leaves its stored id unchanged and is sent as a null field, so only the
            // supplied tokens are updated.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }
            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var contract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            return BeginRequest<bool>("update-tokens", contract);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Begin send unreachable sites request."));
            var contract = new UnreachableSitesContract { Sites = siteNames };
            // The returned handler is dropped, so the caller gets no outcome for this request.
            BeginRequest<bool>("unreachable-sites", contract);
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
        {
            // Writes into the caller's contract object rather than into a copy.
            data.Version = _apiVersion;
            var requestHandler = new ControlChannelRequestHandler(_debugName);
            // The timeout source is disposed once the call completes, so its timer runs until then.
            // The cancellation only asks the gateway to cancel; the wait itself ends at the timeout.
            var timeoutSource = CommunicationHelper.GetTimeoutTokenSource();
            // The continuation runs on the default scheduler with no cancellation token, so it
            // runs on every outcome: fault, cancel or success.
            _rpc.InvokeWithParameterObjectAsync<T>(method, data, timeoutSource.Token).WaitAsync(timeoutSource.Token)
                .ContinueWith(task =>
                {
                    timeoutSource.Dispose();
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request '{method}' completed."));
                    if (task.IsFaulted)
                    {
                        // Unwraps the AggregateException to its inner exception and keeps the
                        // aggregate if there is none.
                        var exception = task.Exception!.InnerException ?? task.Exception;
                        // If the exception type is not recognised, ConvertFromErrorCode returns
                        // null and the failure is reported with no exception.
                        requestHandler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(exception)), method);
                    }
                    else if (task.IsCanceled)
                    {
                        // Cancellation, including the timeout firing, is reported as an
                        // IOException.
                        requestHandler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                    }
                    else
                    {
                        requestHandler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true, null), method);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return requestHandler;
        }

        private Exception ConvertFromErrorCode(Exception e)
        {
            // For example, an error code of 5 becomes ClaimsTokenExpired, which yields
            // NewClaimsTokenRequiredException carrying the stored claims token id.
            if (e is RpcException r)
                return ConvertFromErrorCode((ControlChannelErrorCodes)r.RpcError.Code, r);

            if (e is RemoteInvocationException rie)
                return ConvertFromErrorCode((ControlChannelErrorCodes)rie.ErrorCode, rie);

            if (e is ConnectionLostException)
                return new IOException();

            // Any other exception type maps to null.
            return null;
        }

        /// <summary>
        /// Codes outside 0–9, such as a standard JSON-RPC code like -32600, land in the default
        /// branch.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
            }
        }

        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));
            // Args are null only when Dispose calls this directly.
            if (args != null)
            {
                var logMessage = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                // Stream errors are logged at debug level and every other reason is logged as a
                // warning.
                if (args.Reason is DisconnectedReason.StreamError)
                {
                    Log.Debug(logMessage);
                }
                else
                {
                    Log.Warn(logMessage);
                }
            }
            Connection = Connection.Disconnected;
        }
    }
}
