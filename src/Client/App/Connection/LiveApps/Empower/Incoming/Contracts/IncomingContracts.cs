/*
 * JSON shapes of the calls the UI sends in, and of the single ResponseContract each call is
 * answered with, mapped by System.Text.Json property names. Calls that act on one pending item
 * derive from RespondGenericContract, so the id is always read the same way and each subtype adds
 * only its own answer field. Classes with no members stand for calls that carry no arguments.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The answer to every contract call: an error message when the call failed, and what a call
/// returns (if anything) as result.
/// </summary>
public class ResponseContract
{
    /// <summary>
    /// A shared instance with no error and no result, so it serializes as just a true success. Its
    /// properties are init-only, so it cannot be changed once created.
    /// </summary>
    public static readonly ResponseContract Ok = new();

    /// <summary>
    /// Computed, not stored: any non-null ErrorMessage, even an empty string, makes Success false.
    /// </summary>
    [JsonPropertyName("success")] public bool Success => ErrorMessage == null;

    /// <summary>
    /// Left out of the JSON when null, as Result is.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Typed as object, so System.Text.Json writes whatever value is set by its runtime type, e.g.
    /// a list of entitlement contracts.
    /// </summary>
    [JsonPropertyName("result")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object Result { get; init; }
}

public class EmptyContract
{
}

/// <summary>
/// A call that names one user action (or other item) by its id.
/// </summary>
public class RespondGenericContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}

public class MessageOfTheDayContract : RespondGenericContract
{
}

public class UserActionContract : RespondGenericContract
{
}

public class AppTriggeredContract : RespondGenericContract
{
}

public class AppCancelledContract : RespondGenericContract
{
}

public class RespondReasonContract : RespondGenericContract
{
    [JsonPropertyName("reason")] public string Reason { get; set; }
}

public class RespondCredentialsContract : RespondGenericContract
{
    [JsonPropertyName("password")] public string Password { get; set; }
}

public class RespondCertificatePinContract : RespondGenericContract
{
    [JsonPropertyName("pin")] public string Pin { get; set; }
}

/// <summary>
/// Same "pin" field as RespondCertificatePinContract, but a separate type, so the two calls stay
/// distinct.
/// </summary>
public class RespondMfaContract : RespondGenericContract
{
    [JsonPropertyName("pin")] public string Pin { get; set; }
}

public class SetProfileContract
{
    [JsonPropertyName("profile")] public string Profile { get; set; }
}

public class SetAutoStartContract
{
    [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
}

public class SetPinCachingContract
{
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
}

public class SetLocaleContract
{
    [JsonPropertyName("locale")] public string Locale { get; set; }
}

public class VerifyUserApprovalContract
{
}

public class UrlContract
{
    [JsonPropertyName("url")] public string Url { get; set; }

    /// <summary>
    /// Sign in right after the profile is added, unless the caller says otherwise.
    /// </summary>
    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; } = true;
}

public class BrowserInformation
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; }
}

public class SetSystemInformationContract
{
    [JsonPropertyName("locale")] public string Locale { get; set; }
    [JsonPropertyName("os")] public string Os { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
    /// <summary>
    /// A nested object; its version is what SetSystemInformationContractLogic passes on as the
    /// version.
    /// </summary>
    [JsonPropertyName("browser")] public BrowserInformation Browser { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
}

public class LoginCredentialsContract
{
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
    [JsonPropertyName("useStoredCredentials")] public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract
{
    [JsonPropertyName("switchUser")] public bool SwitchUser { get; set; }
    /// <summary>
    /// Nullable, so a call without the field leaves it null instead of an empty Guid.
    /// </summary>
    [JsonPropertyName("liveAppInstance")] public Guid? LiveAppInstance { get; set; }
}

public class LoginCertificateContract
{
    [JsonPropertyName("thumbprint")] public string Thumbprint { get; set; }
    [JsonPropertyName("pin")] public string Pin { get; set; }
    [JsonPropertyName("cancelPin")] public bool CancelPin { get; set; }
    [JsonPropertyName("refresh")] public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    [JsonPropertyName("pin")] public string Pin { get; set; }
}
