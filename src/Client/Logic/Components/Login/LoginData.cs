using System.Collections.Generic;
using Shared.Base.Utility;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one session signs in with, and what the sign-in leaves for later: consumables to show once
/// the session is logged in, the controller's keep-me-signed-in policy and the on-boarding OTP seed.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    public List<IConsumable> Consumables { get; } = new();
    public Toggle? ForceKeepMeSignedIn { get; set; }
    public IOtpSeed OnBoardingOtpSeed { get; set; }
}
