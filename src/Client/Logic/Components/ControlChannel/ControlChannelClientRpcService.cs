/*
 * Server-to-client half of the control channel: methods that the gateway calls over JSON-RPC. Each
 * method except AppUpdate reads its single parameter object as a JsonNode and converts it to a
 * contract with ConvertToContract. It logs the contract, builds a domain value and forwards it to
 * the IControlChannelRemedyEvents receiver. Remedy prompts are awaited, while notifications are
 * forwarded synchronously. A payload that converts to null, and any failure in log collection,
 * goes back to the gateway as a RemoteInvocationException with a JSON-RPC error code.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using StreamJsonRpc;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver) => _receiver = receiver;

        /// <summary>
        /// With single-object deserialization the whole params object arrives as one JsonNode
        /// instead of being spread over several arguments.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            var contract = ConvertToContract<GatewayConfigRelayContract>(node);

            Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");

            _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            var contract = ConvertToContract<OneOfContract>(node);

            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");

            // Actions run one after another, and each is awaited before the next starts; an
            // unknown Type is skipped silently. All actions share the group's GroupId and
            // DisplayName.
            foreach (var contractAction in contract.Actions)
            {
                switch (contractAction.Type)
                {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contractAction.Message, contractAction.ActionIdentifier, contract.GroupId));
                        break;

                    case "otp-authentication":
                        // OTP turns ProviderId into a Guid, password passes it through as it is,
                        // and reason uses Guid.Empty.
                        await _receiver.HandleOtpAsync(new RemedyOtp(
                            contractAction.Message,
                            new RemedyProperties(contractAction.ClaimSuffix, new Guid(contractAction.ProviderId), contract.DisplayName),
                            contractAction.ActionIdentifier,
                            contract.GroupId));
                        break;

                    case "password-authentication":
                        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
                            contractAction.Message,
                            new RemedyProperties(contractAction.ClaimSuffix, contractAction.ProviderId, contract.DisplayName),
                            contractAction.ActionIdentifier,
                            contract.GroupId));
                        break;

                    case "reason":
                        await _receiver.HandleReasonAsync(new RemedyReason(
                            contractAction.Message,
                            new RemedyProperties(contractAction.ClaimSuffix, Guid.Empty, contract.DisplayName),
                            contractAction.ActionIdentifier,
                            contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            var contract = ConvertToContract<DisplayMessageContract>(node);

            Log.Debug($"Display Message '{contract.Message}'");

            // A standalone message has no group id, unlike the one-of path.
            await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);

            Log.Debug($"On Otp '{contract.ProviderId}'");

            // The remedy name comes from ParseRemedyName, which prefers Name and falls back to
            // DisplayName.
            await _receiver.HandleOtpAsync(new RemedyOtp(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);

            Log.Debug($"On EnterPassword '{contract.Message}'");

            await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);

            Log.Debug($"On Reason '{contract.Message}'");

            await _receiver.HandleReasonAsync(new RemedyReason(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
                contract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);

            Log.Debug($"On Token renewal notification '{contract.Id}'");

            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var contract = ConvertToContract<TokenRevocationContract>(node);

            Log.Debug($"On Token revocation notification '{contract.Id}'");

            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var contract = ConvertToContract<SessionRemovedContract>(node);

            Log.Debug($"On Session removed notification '{contract.Reason}'");

            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Without the single-object flag, StreamJsonRpc binds the parameters to the apps argument
        /// directly, so the null check in ConvertToContract does not apply here.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // The guard avoids serializing the whole dictionary when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{apps.ToJson()}'");
            }

            _receiver.HandleAppUpdate(new AppsContract
                {
                    Apps = apps
                }
            );
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Send Logs notification '{node.ToJson()}'");
            }

            // The raw node is logged before conversion, so an invalid payload still shows up in
            // the debug log.
            var contract = ConvertToContract<SendLogsContract>(node);
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                // A receiver that throws NotImplementedException is reported as unsupported with
                // -33000. This catch must come before the general one, which would otherwise take
                // it.
                throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to collect logs. {e}");
                // Any other failure becomes -32000 with the message of the original exception.
                throw new RemoteInvocationException($"Failed to collect logs. {e.Message}", -32000, null);
            }
        }

        private static string ParseRemedyName(RemedyContract contract)
        {
            // For example, Name "" with DisplayName "Corp" gives "Corp".
            return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // A JSON null gives a null contract and is rejected below with the JSON-RPC Invalid
            // Request code -32600; a payload of the wrong shape throws from the deserializer
            // instead.
            var contract = JsonSerializer.Deserialize<T>(node);
            
            if (contract == null)
            {
                Log.Warn("Failed to convert control channel contract.");
                throw new RemoteInvocationException("Invalid request", -32600, null);
            }

            return contract;
        }
    }
}
