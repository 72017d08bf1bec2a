/*
 * Name, host name and weight of one gateway; the properties are init-only, so they are set once
 * when a relay is built.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayUpdate
{
    public string Name { get; init; }
    public string Hostname { get; init; }
    public int Weight { get; init; }
    
    public override string ToString() => $"[GatewayUpdate: Name '{Name}', Hostname '{Hostname}', Weight {Weight}]";
}
