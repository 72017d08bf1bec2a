using System;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in in the browser: the SAML response the browser brings back is the token, good for one
/// sign-in.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public SamlProvider(Guid id, string name) : base(id, name)
    {
    }

    public override string Type => SamlType;

    public string RedirectUrl { get; set; }

    [JsonIgnore]
    public string Token { get; set; }

    public string Username { get; set; }

    public override bool RequireUiAction => string.IsNullOrEmpty(Token);

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Username;
        contract.SamlResponse = Token;
        return contract;
    }

    public override void DiscardToken(bool discardCache)
    {
        Token = null;
    }
}
