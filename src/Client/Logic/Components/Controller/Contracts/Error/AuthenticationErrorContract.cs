using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// A rejected sign-in step; FailureType "Login" says the first sign-in itself has expired.
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    [JsonPropertyName("failureType")] public string FailureType { get; set; }
}
