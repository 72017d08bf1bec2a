using System;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The claims token needs the user to sign in again. OnRenewed runs once the user has given what
/// the identity provider needs, so the next controller pass fetches the token.
/// </summary>
public class TokenRenewalConsumable
{
    public TokenRenewalConsumable(Action onRenewed)
    {
        OnRenewed = onRenewed;
    }

    public Action OnRenewed { get; }
}
