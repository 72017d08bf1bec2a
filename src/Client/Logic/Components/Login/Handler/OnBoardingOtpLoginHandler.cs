/*
 * Handles the on-boarding OTP step: the user types a code, chooses push, or uses a FIDO2 security
 * key, and the handler sends the code with the seed kept in the login data. Success moves the
 * login to LoggingIn. An on-boarding failure or a cancel goes back to the Login state. A used-up
 * RADIUS challenge gets a fresh seed and asks again, and other known errors show a message and ask
 * again. The input fields of each attempt are reset in every outcome.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The second sign-in step: the on-boarding OTP for the seed in the login data. Cancel, going back
/// or an expired first step return to the first sign-in step.
/// </summary>
public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OtpLoginAction>
{
    /// <summary>
    /// Set by HandleCancelAsync and polled through the callback given to the login call, so an
    /// attempt still running can see the cancel; cleared at the start of each attempt.
    /// </summary>
    private bool _canceled;

    public OnBoardingOtpLoginHandler(LoginData loginData, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
        IActionCenter actionCenter)
        : base(loginData, appSettings, controllerLoginApi, actionCenter, new AuthenticationDisplayMessages(DisplayMessages.OnBoardingFailedError))
    {
    }

    /// <summary>
    /// Each attempt needs a fresh code from the user, so it never auto-logs in.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override Task DefaultActionDataAsync(OtpLoginAction action)
    {
        action.Seed = LoginData.OnBoardingOtpSeed;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(OtpLoginAction action)
    {
        _canceled = false;
        // Push with an empty field sends the literal "push" as the OTP; a typed code wins even
        // when push is set.
        var otp = action.Push && string.IsNullOrEmpty(action.Otp) ? "push" : action.Otp;
        try
        {
            if (action.Fido2 && action.Seed is FIDO2Otp fido2)
            {
                // The security key signs the challenge once it has its PIN; until then the UI is asked for it.
                otp = Fido2Authenticator.GetAssertion(fido2.Challenge, action.Otp);
                action.Fido2PinRequired = otp == null;
                if (otp == null)
                {
                    // No PIN entered yet shows no error; a PIN that was entered but gave no
                    // assertion shows WrongPin.
                    action.ErrorMessage = action.Otp == null ? null : new ErrorMessage(DisplayMessages.WrongPin);
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                    return;
                }
            }
            await LoginWithOnBoardingOtpAsync(otp, () => _canceled).ConfigureAwait(false);
            // Reached only when the OTP was accepted; any exception skips it.
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            await FinishAsync(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.OnBoardingFailedError))).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            // The RADIUS challenge is used up; a new one is asked for.
            LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            // The action gets the new seed too, so the next prompt uses the fresh challenge.
            action.Seed = LoginData.OnBoardingOtpSeed;
            // Shows the exception's extra text when it has one, otherwise its message.
            action.ErrorMessage = new ErrorMessage(e.ExtraMessage ?? e.Message);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (NoEntitlementException)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.NoEntitlementToken);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (CollectiveFailoverPendingException)
        {
            // Nothing is finished and no new input is requested; only a log line is written.
            Log.Info("On-boarding OTP login aborted due to collective failover.");
        }
        catch (ErrorMessageException e)
        {
            // Shows the exception's error message and asks again with the same seed.
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in every outcome, so the next attempt starts without a stale code, push or
            // FIDO2 choice.
            action.Otp = null;
            action.Push = false;
            action.Fido2 = false;
        }
    }

    protected override async Task HandleCancelAsync(OtpLoginAction action)
    {
        // Set before finishing, so an attempt still running sees the cancel through its callback.
        _canceled = true;
        await FinishAsync(LoginState.Login).ConfigureAwait(false);
    }

    protected override void RemoveErrorMessages(OtpLoginAction action)
    {
    }
}
