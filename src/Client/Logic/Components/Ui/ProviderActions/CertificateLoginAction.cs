/*
 * Holds the certificate list, the chosen certificate, the pin and the pin-UI flags for a
 * certificate login, and answers a service response by submitting the action as it stands.
 */
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    /// <summary>
    /// Looks up the certificate whose Id equals the thumbprint, so a null list or no match leaves
    /// SelectedCertificate null. CleanPin is set only when the selected Id changes, for example
    /// from A to B or from A to null, and it is never reset here.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var prevSelected = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

        if (prevSelected != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        return SubmitAsync();
    }
}
