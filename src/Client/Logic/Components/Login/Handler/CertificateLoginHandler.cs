using System.Net;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Sign-in with one of the user's certificates. The chosen certificate stays on the identity
/// provider, so a later sign-in can run without asking; a pin given for it is kept only with pin
/// caching.
/// </summary>
public class CertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    private readonly CertificateProvider _certificateProvider;

    public CertificateLoginHandler(LoginData loginData, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
        IActionCenter actionCenter)
        : base(loginData, appSettings, controllerLoginApi, actionCenter, new AuthenticationDisplayMessages(DisplayMessages.CertificateFailed))
    {
        _certificateProvider = (CertificateProvider)loginData.IdentityProvider;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && _certificateProvider.SecureCertificate != null;

    protected override Task DefaultActionDataAsync(CertificateLoginAction action)
    {
        action.Certificates = SecureCertificate.FromCurrentUserStore();
        action.SelectedCertificate = action.Certificates.Find(certificate => certificate.Id == _certificateProvider.SecureCertificate?.Id);
        action.UsePinCaching = AppSettings.PinCaching;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        if (action.Refresh)
        {
            action.Refresh = false;
            await DefaultActionDataAsync(action).ConfigureAwait(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (action.CancelPinUi)
        {
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        var certificate = action.SelectedCertificate;
        if (certificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (action.CleanPin)
        {
            action.CleanPin = false;
            certificate.RemoveCertificatePin();
        }
        if (action.Pin != null)
        {
            certificate.Pin = new NetworkCredential(string.Empty, action.Pin).Password;
            action.Pin = null;
        }
        // A key on a device signs only with its PIN: the UI is asked for it until the device takes it.
        action.ShowPinUi = !certificate.CanSign();
        if (action.ShowPinUi)
        {
            action.ErrorMessage = certificate.Pin == null ? null : new ErrorMessage(DisplayMessages.WrongPin);
            certificate.RemoveCertificatePin();
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        _certificateProvider.SecureCertificate = certificate;

        await LoginAndFinishAsync(action, otpFollows =>
        {
            // The setting as it is now: the UI may have changed it while the form was shown.
            if (!otpFollows && !AppSettings.PinCaching)
            {
                certificate.RemoveCertificatePin();
            }
        }).ConfigureAwait(false);
    }

    protected override Task HandleCancelAsync(CertificateLoginAction action) => RequestNewInputAsync(action);

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }
}
