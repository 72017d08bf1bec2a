using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app of a site the user is entitled to, with its state as the gateway last reported it.
/// </summary>
public class ClientApp
{
    public string SiteName { get; init; }
    public string Id { get; init; }
    public string Name { get; init; }
    public string Status { get; init; }
    public List<string> Urls { get; init; } = new();

    public override string ToString() => $"[ClientApp: Site '{SiteName}', Id '{Id}', Name '{Name}', Status '{Status}']";
}
