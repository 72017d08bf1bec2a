/*
 * Gateway list relayed from the server, copied once at construction from the contract objects into
 * GatewayUpdate values.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayConfigRelay
{
    public List<GatewayUpdate> Gateways { get; }

    public GatewayConfigRelay(IEnumerable<GatewayUpdateContract> gateways)
    {
        Gateways = gateways.Select(gateway => new GatewayUpdate
        {
            Name = gateway.Name,
            Hostname = gateway.Hostname,
            Weight = gateway.Weight
        }).ToList();
    }

    /// <summary>
    /// Joins the ToString of each gateway, so an empty list prints as empty brackets.
    /// </summary>
    public override string ToString() => $"[GatewayConfigRelay: Gateways [{string.Join(", ", Gateways)}]]";
}
