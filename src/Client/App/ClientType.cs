namespace Shared.Client.App;

/// <summary>
/// The kind of client the service runs for; it decides how profile settings from the controller
/// are applied and which login handler is used.
/// </summary>
public enum ClientType
{
    Desktop,
    Headless,
    Web,
    Sso,
    Connector
}
