using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps one site's gateway last reported; the control channel replaces the list on each
/// app-update.
/// </summary>
public class ClientAppSource
{
    private volatile List<ClientApp> _clientApps = new();

    public List<ClientApp> ClientApps
    {
        get => _clientApps;
        set => _clientApps = value ?? new List<ClientApp>();
    }
}
