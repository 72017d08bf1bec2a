using System;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's signed claims token (a JWT) and what the client reads from its payload.
/// </summary>
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }

    public ClaimsTokenInfo Info { get; }
}

public class ClaimsTokenInfo
{
    public string TokenId { get; init; }

    public string Username { get; init; }

    /// <summary>
    /// The name the VPN certificate is issued for.
    /// </summary>
    public string DistinguishedName { get; init; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime ExpirationTime { get; init; }

    public override string ToString() =>
        $"Id: {TokenId}, Username: {Username}, DistinguishedName: {DistinguishedName}, Expires: {ExpirationTime:u}";
}
