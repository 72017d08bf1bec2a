/*
 * Receives what gateways push: configuration relays, remedy prompts (display message, OTP, reason,
 * password), token revocation and renewal, session removal, app lists and log requests. Only the
 * remedy prompts are handled through tasks; the other handlers return nothing.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// What a gateway pushes down the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleReasonAsync(RemedyReason reason);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleSessionRemoved(SessionRemoved reason);

    void HandleAppUpdate(AppsContract appsContract);

    void HandleSendLogs(string id, string hostname);
}
