using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller wants an on-boarding OTP before it renews the claims token. The callbacks say
/// how it ended: a new token, the first sign-in expired, a failure the user cannot fix, or a
/// controller that cannot be reached (failover).
/// </summary>
public class RenewalMfaConsumable
{
    public RenewalMfaConsumable(string otpMessage, Func<PostAuthenticationResponse, Task> onNewClaimsTokenAsync,
        Action onExpired, Action onFailed, Func<Task> onFailoverAsync)
    {
        OtpMessage = otpMessage;
        OnNewClaimsTokenAsync = onNewClaimsTokenAsync;
        OnExpired = onExpired;
        OnFailed = onFailed;
        OnFailoverAsync = onFailoverAsync;
    }

    public string OtpMessage { get; }
    public Func<PostAuthenticationResponse, Task> OnNewClaimsTokenAsync { get; }
    public Action OnExpired { get; }
    public Action OnFailed { get; }
    public Func<Task> OnFailoverAsync { get; }
}
