using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A PEM certificate.
/// </summary>
public class CertificateContract
{
    [JsonPropertyName("certificate")] public string Certificate { get; set; }
}
