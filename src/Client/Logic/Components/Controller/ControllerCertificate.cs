using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// <summary>
    /// The secure storage name of a user's VPN certificate at a controller: "host[:port]/distinguished name".
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Authority}/{distinguishedName}";
    }
}
