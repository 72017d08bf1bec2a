/*
 * Login action holding state for an external provider login, such as username, provider and app
 * instance.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }
    public string Username { get; set; }
    public string Provider { get; set; }
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}
