using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// The base of the UI's remote-call endpoint: holds the status provider that the calls act on.
/// </summary>
public class EmpowerRpcServiceHandshake
{
    protected StatusProvider StatusProvider { get; }

    public EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }
}
