using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Tokens;

/// <summary>
/// The device claims the client collected itself (claim name to value). They are sent unsigned,
/// so gateways treat them as untrusted.
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(IDictionary<string, string> claims)
    {
        Claims = new SortedDictionary<string, string>(claims);
    }

    public IReadOnlyDictionary<string, string> Claims { get; }

    public bool HasSameClaims(IDictionary<string, string> claims) =>
        Claims.Count == claims.Count && claims.All(claim => Claims.TryGetValue(claim.Key, out var value) && value == claim.Value);

    public override string ToString() => "[" + string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}")) + "]";
}
