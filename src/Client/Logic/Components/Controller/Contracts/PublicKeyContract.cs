using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The request for a VPN certificate: a PEM certificate signing request.
/// </summary>
public class PublicKeyContract
{
    [JsonPropertyName("publicKey")] public string PublicKey { get; set; }
}
