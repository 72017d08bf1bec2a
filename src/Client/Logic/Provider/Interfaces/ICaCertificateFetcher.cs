using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICaCertificateFetcher
{
    /// <summary>
    /// The CA certificate (PEM) the controller at this URL hands out, fetched without trusting
    /// any CA yet.
    /// </summary>
    string GetCaCertificate(ControllerUrl controllerUrl);

    /// <summary>
    /// The CA certificate the controller will switch to; HttpNotFoundException when none.
    /// </summary>
    string GetNextCaCertificate();
}
