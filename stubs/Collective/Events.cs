// Stands in for the events a gateway pushes down the control channel (remedy actions, token
// renewal and revocation, session removed, app update, send logs, gateway config relay), with the
// method names and parameters ControlChannelClientRpcService takes, and for the profile URL an
// administrator hands out.
using System.Text.Json.Nodes;

namespace Collective;

public static class Events
{
    public static readonly string[] Names =
    [
        "display-message", "otp-authentication", "password-authentication", "reason", "remedy-actions-one-of",
        "token-renewal-notification", "token-revocation", "session-removed", "app-update", "send-logs", "gateway-config-relay"
    ];

    /// <summary>The profile URL the client's UrlFormatter accepts: controller URL, identity provider, CA fingerprint (and the next CA's).</summary>
    public static string ProfileUrl(string controllerUrl, string provider, string fingerprint, string nextFingerprint) =>
        $"evsatix://profile?url={Uri.EscapeDataString(controllerUrl)}&idp={Uri.EscapeDataString(provider)}&fingerprint={fingerprint}" +
        (nextFingerprint == null ? "" : "&nextFingerprint=" + nextFingerprint);

    public static string TotpCode(Data data, Controller controller, string userName)
    {
        var user = data.User(userName);
        string secret = user == null ? null : controller.TotpSecret(user);
        return secret == null ? "No TOTP secret for that user yet." : Totp.Code(secret, Totp.Now);
    }

    public static JsonNode Create(string name, string text, Gateway.Connection connection, Data data, Tokens tokens)
    {
        string action = Guid.NewGuid().ToString();
        switch (name)
        {
            case "display-message":
                return new JsonObject { ["message"] = text ?? "A message from the gateway.", ["actionIdentifier"] = action };
            case "otp-authentication":
                return Otp(text, action, data);
            case "password-authentication":
                return Password(text, action, connection, data, tokens);
            case "reason":
                return new JsonObject
                {
                    ["message"] = text ?? "Why do you need access?", ["actionIdentifier"] = action, ["claimSuffix"] = "reason", ["name"] = "Reason"
                };
            case "remedy-actions-one-of":
                var otp = Otp(null, Guid.NewGuid().ToString(), data);
                otp["type"] = "otp-authentication";
                var password = Password(null, Guid.NewGuid().ToString(), connection, data, tokens);
                password["type"] = "password-authentication";
                return new JsonObject
                {
                    ["groupId"] = Guid.NewGuid().ToString(), ["displayName"] = text ?? "Confirm it is you", ["actions"] = new JsonArray(otp, password)
                };
            case "token-renewal-notification":
                return new JsonObject { ["id"] = TokenId(text, connection), ["timeLeft"] = 60 };
            case "token-revocation":
                string id = TokenId(text, connection);
                tokens.Revoke(id);
                return new JsonObject { ["id"] = id, ["reason"] = "Revoked by the administrator.", ["timeLeft"] = 0 };
            case "session-removed":
                connection.EndSession();
                return new JsonObject { ["reason"] = text ?? "Removed by the administrator." };
            case "app-update": // a web app and one the client cannot open, bound by name to the client's "apps"
                return new JsonObject
                {
                    ["apps"] = new JsonObject
                    {
                        ["example-app"] = new JsonObject
                        {
                            ["displayName"] = text ?? "Example app", ["status"] = "healthy", ["appData"] = new JsonObject { ["url"] = "https://127.0.0.1/example" }
                        },
                        ["example-ssh"] = new JsonObject { ["displayName"] = "Example shell", ["status"] = "healthy", ["appData"] = new JsonObject { ["url"] = "ssh://10.20.0.5" } }
                    }
                };
            case "send-logs":
                return new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["hostname"] = "127.0.0.1" };
            default: // gateway-config-relay [gateway names]: the site's gateways as the data has them now, or those named
                var names = text?.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() ?? data.Site(connection.Site)?.Gateways ?? [];
                var gateways = names.Select(data.Gateway).Where(g => g != null)
                    .Select(g => (JsonNode)new JsonObject { ["name"] = g.Name, ["hostname"] = g.Host, ["weight"] = g.Weight });
                return new JsonObject { ["gateways"] = new JsonArray(gateways.ToArray()) };
        }
    }

    /// <summary>"otp-authentication [otp provider name] [message]": the first OTP provider unless one is named.</summary>
    private static JsonObject Otp(string text, string action, Data data)
    {
        var words = (text ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var provider = data.OtpProviders.Find(p => p.Name == words.ElementAtOrDefault(0));
        string message = provider != null ? words.ElementAtOrDefault(1) : text;
        provider ??= data.OtpProviders[0];
        return new JsonObject
        {
            ["message"] = message ?? "Enter your one-time password.", ["actionIdentifier"] = action, ["claimSuffix"] = "otp-" + provider.Name,
            ["providerId"] = provider.Id.ToString(), ["name"] = provider.Name, ["displayName"] = provider.Name
        };
    }

    private static JsonObject Password(string text, string action, Gateway.Connection connection, Data data, Tokens tokens)
    {
        var provider = data.IdentityProviders.Find(p => p.Name == tokens.Find(connection.ClaimsTokenId)?.Provider) ?? data.IdentityProviders[0];
        return new JsonObject
        {
            ["message"] = text ?? "Enter your password again.", ["actionIdentifier"] = action, ["claimSuffix"] = "password",
            ["providerId"] = provider.Id.ToString(), ["name"] = provider.Name, ["displayName"] = provider.Name
        };
    }

    private static string TokenId(string text, Gateway.Connection connection) =>
        text == "entitlement" ? connection.EntitlementTokenId : connection.ClaimsTokenId;
}
