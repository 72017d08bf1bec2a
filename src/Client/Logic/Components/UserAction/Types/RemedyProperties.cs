using System;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy action grants (its suffix), the identity provider that answers it and the
/// name shown to the user. A provider id that is missing or not a GUID reads as Guid.Empty.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    public RemedyProperties(string claimSuffix, string providerId, string name)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, name)
    {
    }

    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string Name { get; }

    public override string ToString()
    {
        return $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
    }
}
