// Stands in for the controller's REST API over HTTPS: every path the client's ControllerFetcher
// names (identity providers, CA, authentication per identity kind, on-boarding and remedy OTP,
// enter-password, authorization, VPN certificate signing, device scripts, logs, logout) and the
// page of a SAML identity provider.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Collective;

public class Controller
{
    private readonly Data _data;
    private readonly Pki _pki;
    private readonly Tokens _tokens;
    private readonly int _port;
    private readonly string _logsFolder;
    private readonly ConcurrentDictionary<string, string> _onBoardingCookies = new();
    private readonly ConcurrentDictionary<string, string> _secrets = new();
    private readonly ConcurrentDictionary<string, bool> _confirmedSecrets = new();
    private readonly ConcurrentDictionary<string, string> _radiusStates = new();
    private readonly ConcurrentDictionary<string, bool> _refused = new();

    public Controller(Data data, Pki pki, Tokens tokens, int port, string logsFolder)
    {
        _data = data;
        _pki = pki;
        _tokens = tokens;
        _port = port;
        _logsFolder = logsFolder;
    }

    public string BaseUrl => $"https://127.0.0.1:{_port}";

    /// <summary>The user's next sign-in is refused once, as after a password change or a blocked certificate.</summary>
    public void RefuseNextSignIn(string user) => _refused[user.ToLowerInvariant()] = true;

    public WebApplication Build()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, _port, l => l.UseHttps(o => o.ServerCertificateSelector = (_, _) => _pki.ServerCertificate)));
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // After the move to the next CA each answer ends its connection, so the client's next one meets the new certificate.
            if (_pki.MovedToNextCa) context.Response.Headers.Connection = "close";
            await next();
            Console.WriteLine($"[controller] {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        });

        app.MapGet("/identity-providers/by-id/{id}", (string id) => Provider(_data.IdentityProviders.Find(p => p.Id.ToString() == id)));
        app.MapGet("/identity-providers/{name}", (string name) => Provider(_data.IdentityProviders.Find(p => p.Name == name)));
        app.MapGet("/certificate-authority/ca/", () => Json(new JsonObject { ["certificate"] = Pki.Pem(_pki.Ca) }));
        app.MapGet("/certificate-authority/ca/next", (HttpRequest r) => WithClaims(r, (_, _) => _pki.NextCa == null
            ? Error(404, "No next CA.")
            : Json(new JsonObject { ["certificate"] = Pki.Pem(_pki.NextCa) })));

        app.MapPost("/authentication/", async (HttpRequest r) => Authenticate(await Body(r)));
        app.MapGet("/authentication/refresh-token", (HttpRequest r) => WithClaims(r, (user, claims) =>
            AuthenticationResponse(user, Str(claims, "provider"), Claims(claims), null)));
        app.MapPost("/authentication/on-boarding/otp/initialize/", async (HttpRequest r) =>
        {
            var (user, _, failure) = FirstFactor(await Body(r));
            return failure ?? (user.OnBoardingOtp == null ? Error(400, "No on-boarding OTP for this user.") : Seed(user, user.OnBoardingOtp));
        });
        app.MapPost("/authentication/on-boarding/otp/", async (HttpRequest r) => OnBoard(await Body(r)));
        app.MapPost("/authentication/otp/initialize/", async (HttpRequest r) => _data.OtpPostNotAllowed
            ? Error(405, "Use GET.")
            : OtpSeed(r, Str(await Body(r), "providerId")));
        app.MapGet("/authentication/otp/initialize/", (HttpRequest r) => OtpSeed(r, r.Query["provider_id"]));
        app.MapPost("/authentication/otp/", async (HttpRequest r) => Otp(r, await Body(r)));
        app.MapPost("/authentication/enter-password", async (HttpRequest r) => EnterPassword(r, await Body(r)));
        app.MapPost("/authentication/logout/", (HttpRequest r) => WithClaims(r, (_, claims) =>
        {
            _tokens.Revoke(Str(claims, "jti"), withEntitlements: true);
            return Json(new JsonObject());
        }));

        app.MapGet("/authorization/", (HttpRequest r) => WithClaims(r, (user, _) => Authorize(user)));
        app.MapPost("/certificate-authority/csr/client/", async (HttpRequest r) =>
        {
            var body = await Body(r);
            return WithClaims(r, (_, claims) => Json(new JsonObject
            {
                ["certificate"] = _pki.SignPublicKey(Str(body, "publicKey"), Str(claims, "distinguishedName"))
            }));
        });
        // No device scripts are announced (no verified-DNS-names list can be signed here), so there is nothing to download.
        app.MapGet("/device-scripts/download", (HttpRequest r) => WithClaims(r, (_, _) => Json(new JsonObject { ["data"] = new JsonArray() })));
        app.MapPost("/logs/{id}", async (HttpRequest r, string id) => await UploadLogs(r, id));

        app.MapGet("/saml/{provider}", (string provider, string user) => SamlPage(provider, user));
        return app;
    }

    // ---- identity providers ----

    private IResult Provider(IdentityProviderData provider)
    {
        if (provider == null) return Error(404, "No such identity provider.");
        var result = new JsonObject { ["id"] = provider.Id.ToString(), ["name"] = provider.Name, ["type"] = provider.Type };
        if (IsKind(provider, "Saml")) result["redirectUrl"] = SamlUrl(provider.Name);
        return Json(result);
    }

    private static bool IsKind(IdentityProviderData provider, string kind) => string.Equals(provider?.Type, kind, StringComparison.OrdinalIgnoreCase);

    private IResult SamlPage(string provider, string user)
    {
        if (string.IsNullOrEmpty(user))
        {
            return Results.Content("<html><body><form>User name: <input name=\"user\"/> <input type=\"submit\" value=\"Sign in\"/></form></body></html>", "text/html");
        }
        if (_data.User(user) == null) return Results.Content("<html><body>Unknown user.</body></html>", "text/html", statusCode: 401);
        return Results.Redirect($"evsatix://saml?token={Uri.EscapeDataString(_tokens.SamlResponse(user, provider))}&username={Uri.EscapeDataString(user)}");
    }

    // ---- authentication ----

    /// <summary>
    /// Checks the first factor of a login contract for the identity kind it names: the password for
    /// credentials, the SAML page's response for SAML, the signature for a certificate.
    /// </summary>
    private (UserData User, string Provider, IResult Failure) FirstFactor(JsonNode login)
    {
        var provider = _data.IdentityProviders.Find(p => p.Name == Str(login, "providerName"));
        if (provider == null) return (null, null, Error(401, "Unknown identity provider.", "Login"));

        if (IsKind(provider, "Saml"))
        {
            // No SAML response yet: 303 to the identity provider's page, as the controller delegates the sign-in.
            string saml = Str(login, "samlResponse");
            if (string.IsNullOrEmpty(saml)) return (null, null, new SeeOther(SamlUrl(provider.Name)));
            var check = _tokens.Check(saml, "saml", out var payload);
            var user = check == TokenCheck.Valid ? _data.User(Str(payload, "sub")) : null;
            return user == null ? (null, null, Error(401, "The SAML response is not valid.", "Login")) : (user, provider.Name, null);
        }
        if (IsKind(provider, "Certificate"))
        {
            // The signed time must be recent, so an old signature cannot be replayed.
            var signed = Find(login, "signedData");
            bool recent = DateTimeOffset.TryParse(Str(signed, "data"), out var signedTime) && (DateTimeOffset.UtcNow - signedTime).Duration() < TimeSpan.FromMinutes(5);
            var user = recent ? _data.User(CertificateUser(Str(signed, "certificate"), Str(signed, "data"), Str(signed, "signature"))) : null;
            return user == null ? (null, null, Error(401, "The certificate is not accepted.", "Login")) : (user, provider.Name, null);
        }
        var named = _data.User(Str(login, "username"));
        if (named == null || named.Password != Str(login, "password")) return (null, null, Error(401, "Invalid username or password.", "Login"));
        return (named, provider.Name, null);
    }

    private string SamlUrl(string provider) => $"{BaseUrl}/saml/{Uri.EscapeDataString(provider)}";

    private sealed class SeeOther(string url) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = 303;
            context.Response.Headers.Location = url;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(new JsonObject { ["message"] = "See the identity provider.", ["redirectUrl"] = url }.ToJsonString());
        }
    }

    /// <summary>
    /// The CN of the certificate (PEM) when the signature (base64, RSA SHA-256 PKCS#1) over the
    /// data verifies with its key, else null. The certificate's issuer is not checked.
    /// </summary>
    private static string CertificateUser(string certificate, string data, string signature)
    {
        try
        {
            if (certificate == null || data == null || signature == null) return null;
            using var cert = X509Certificate2.CreateFromPem(certificate);
            using var rsa = cert.GetRSAPublicKey();
            bool valid = rsa != null && rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid ? cert.GetNameInfo(X509NameType.SimpleName, false) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private IResult Authenticate(JsonNode login)
    {
        var (user, provider, failure) = FirstFactor(login);
        if (failure != null) return failure;
        if (_refused.TryRemove(user.Name.ToLowerInvariant(), out _)) return Error(401, "The sign-in was refused.", "Login");

        if (user.OnBoardingOtp != null && (!_onBoardingCookies.TryGetValue(user.Name, out var cookie) || cookie != Str(login, "onBoardingCookie")))
        {
            return Json(new JsonObject
            {
                ["otpRequired"] = true,
                ["otpMessage"] = "Set up your second factor to finish signing in.",
                ["username"] = user.Name,
                ["message"] = "On-boarding OTP required."
            }, 412);
        }
        return AuthenticationResponse(user, provider, [], null);
    }

    private IResult OnBoard(JsonNode login)
    {
        var (user, provider, failure) = FirstFactor(login);
        if (failure != null) return failure;
        var otp = Find(login, "otp");
        if (user.OnBoardingOtp == null || !CheckOtp(user, user.OnBoardingOtp, Str(otp, "otp"), Str(otp, "state")))
        {
            return Error(401, "The one-time password is not valid.", "Otp");
        }
        string cookie = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _onBoardingCookies[user.Name] = cookie;
        return AuthenticationResponse(user, provider, [], cookie);
    }

    private IResult AuthenticationResponse(UserData user, string provider, IEnumerable<string> claims, string onBoardingCookie) => Json(new JsonObject
    {
        ["claimsToken"] = _tokens.ClaimsToken(user.Name, provider, claims),
        ["onDemandClaims"] = _data.OnDemandClaims.DeepClone(),
        ["deviceScriptChecksums"] = new JsonArray(),
        ["verifiedDnsNamesJwts"] = new JsonArray(),
        ["onBoardingCookie"] = onBoardingCookie,
        ["dnsServers"] = new JsonArray(_data.DnsServers.Select(s => (JsonNode)s).ToArray()),
        ["dnsSearchDomains"] = new JsonArray(_data.DnsSearchDomains.Select(s => (JsonNode)s).ToArray()),
        ["blockLocalDnsRequests"] = false,
        ["enforceWindowsNetworkProfileAsDomain"] = false,
        ["passwordWarning"] = user.PasswordWarning?.DeepClone(),
        ["inactivityTimeoutMinutes"] = _data.InactivityTimeoutMinutes,
        ["networkInactivityTimeoutEnabled"] = _data.NetworkInactivityTimeoutEnabled
    });

    private static List<string> Claims(JsonNode claimsToken) =>
        (Find(claimsToken, "claims") as JsonArray)?.Select(c => c.GetValue<string>()).ToList() ?? new();

    // ---- OTP ----

    private IResult Seed(UserData user, string kind)
    {
        switch (kind)
        {
            case "Secret":
                if (user.TotpSecret != null || _confirmedSecrets.ContainsKey(user.Name))
                {
                    return Json(new JsonObject { ["type"] = "Initialized", ["inputType"] = "Numeric" });
                }
                string secret = _secrets.GetOrAdd(user.Name, _ => Totp.NewSecret());
                string url = $"otpauth://totp/Collective:{user.Name}?secret={secret}&issuer=Collective";
                Console.WriteLine($"[controller] TOTP secret for {user.Name}: {url}");
                return Json(new JsonObject { ["type"] = "Secret", ["secret"] = secret, ["otpAuthUrl"] = url, ["barcode"] = "", ["inputType"] = "Numeric" });
            case "RadiusChallenge":
                string state = Guid.NewGuid().ToString("N");
                _radiusStates[state] = user.Name;
                return Json(new JsonObject
                {
                    ["type"] = "RadiusChallenge", ["responseMessage"] = $"Enter the code sent to you ({user.RadiusCode}).",
                    ["state"] = state, ["timeout"] = 60, ["inputType"] = "Numeric"
                });
            case "Push":
                return Json(new JsonObject { ["type"] = "Push", ["sendPassword"] = true, ["timeout"] = 30 });
            case "Fido2":
                return Json(new JsonObject { ["type"] = "Fido2", ["challenge"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), ["isRegistrationFlow"] = false });
            default:
                return Error(400, "Unknown OTP kind.");
        }
    }

    /// <summary>
    /// TOTP codes are checked for real; a RADIUS answer must carry the state handed out and the
    /// user's code; a push is approved by the password (or "push"); a FIDO2 answer (with or
    /// without the key's PIN) is accepted, as no key is registered here.
    /// </summary>
    private bool CheckOtp(UserData user, string kind, string otp, string state)
    {
        switch (kind)
        {
            case "Secret":
                string secret = user.TotpSecret ?? (_secrets.TryGetValue(user.Name, out var s) ? s : null);
                bool valid = Totp.Check(secret, otp);
                if (valid) _confirmedSecrets[user.Name] = true;
                return valid;
            case "RadiusChallenge":
                return state != null && _radiusStates.TryRemove(state, out var owner) && owner == user.Name && otp == user.RadiusCode;
            case "Push":
                return otp == user.Password || otp == "push";
            case "Fido2":
                return true;
            default:
                return false;
        }
    }

    public string TotpSecret(UserData user) => user.TotpSecret ?? _secrets.GetValueOrDefault(user.Name);

    private OtpProviderData OtpProvider(string id) => _data.OtpProviders.Find(p => string.Equals(p.Id.ToString(), id, StringComparison.OrdinalIgnoreCase));

    private IResult OtpSeed(HttpRequest request, string providerId) => WithClaims(request, (user, _) =>
    {
        var provider = OtpProvider(providerId);
        return provider == null ? Error(404, "No such OTP provider.") : Seed(user, provider.Kind);
    });

    private IResult Otp(HttpRequest request, JsonNode body) => WithClaims(request, (user, claims) =>
    {
        var provider = OtpProvider(Str(body, "providerId"));
        if (provider == null || !CheckOtp(user, provider.Kind, Str(body, "otp"), Str(body, "state")))
        {
            return Error(401, "The one-time password is not valid.");
        }
        return AuthenticationResponse(user, Str(claims, "provider"), Claims(claims).Append(Str(body, "claimSuffix") ?? provider.Name), null);
    });

    private IResult EnterPassword(HttpRequest request, JsonNode body) => WithClaims(request, (user, claims) =>
    {
        string saml = Str(body, "samlResponse");
        var signedData = Find(body, "signedData");
        bool valid = saml != null
            ? _tokens.Check(saml, "saml", out var payload) == TokenCheck.Valid && Str(payload, "sub") == user.Name
            : signedData != null
                ? CertificateUser(Str(signedData, "certificate"), Str(signedData, "data"), Str(signedData, "signature")) == user.Name
                : Str(body, "providerId") == null // a reason: no identity provider, the text in place of a password
                    ? !string.IsNullOrWhiteSpace(Str(body, "password"))
                    : Str(body, "password") == user.Password;
        if (!valid) return Error(401, "The password is not valid.");
        return AuthenticationResponse(user, Str(claims, "provider"), Claims(claims).Append(Str(body, "claimSuffix") ?? "password"), null);
    });

    // ---- authorization, certificates, logs ----

    private IResult Authorize(UserData user)
    {
        var tokens = user.Sites.Select(_data.Site).Where(s => s != null).Select(s => (JsonNode)_tokens.EntitlementToken(user.Name, s)).ToArray();
        return Json(new JsonObject
        {
            ["entitlementTokens"] = new JsonArray(tokens),
            ["clientSettings"] = _data.ClientSettings?.DeepClone(),
            ["profileSettings"] = _data.ProfileSettings?.DeepClone(),
            ["messageOfTheDay"] = _data.MessageOfTheDay,
            ["helpUrl"] = _data.HelpUrl,
            ["clientUpdateUrl"] = _data.ClientUpdateUrl,
            ["forceClientUpdate"] = _data.ForceClientUpdate,
            ["trustedNetworkCheckDnsSuffix"] = _data.TrustedNetworkCheckDnsSuffix
        });
    }

    private async Task<IResult> UploadLogs(HttpRequest request, string id)
    {
        if (ClaimsOf(request, out _, out _) is { } failure) return failure;
        Directory.CreateDirectory(_logsFolder);
        string path = Path.Combine(_logsFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Safe(id)}-{Safe(request.Query["hostname"])}.zip");
        await using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
        Console.WriteLine($"[controller] logs kept in {path}");
        return Json(new JsonObject());
    }

    private static string Safe(string text) => string.Concat((text ?? "").Where(c => char.IsLetterOrDigit(c) || c is '-' or '.'));

    // ---- the claims token in the bearer header ----

    /// <summary>
    /// The bearer value is the Base64 of the JSON token contract (not a JWT); its claims token must
    /// be one this controller issued, not revoked and not expired.
    /// </summary>
    private IResult ClaimsOf(HttpRequest request, out UserData user, out JsonObject claims)
    {
        user = null;
        claims = null;
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return Error(401, "No claims token.");
        try
        {
            var contract = JsonNode.Parse(Convert.FromBase64String(header["Bearer ".Length..].Trim()));
            var check = _tokens.Check(Str(contract, "claimsToken"), "claims", out claims);
            if (check != TokenCheck.Valid) return Error(401, $"The claims token is {check.ToString().ToLower()}.");
            if (DeviceClaims(contract) is { } device) Console.WriteLine($"[controller] {request.Path}: device claims {device}");
            user = _data.User(Str(claims, "sub"));
            return user == null ? Error(401, "Unknown user.") : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return Error(401, "The authorization header cannot be read.");
        }
    }

    private IResult WithClaims(HttpRequest request, Func<UserData, JsonObject, IResult> handle) =>
        ClaimsOf(request, out var user, out var claims) ?? handle(user, claims);

    // ---- JSON helpers ----

    private static async Task<JsonNode> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        string text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
    }

    /// <summary>A property matched without case (the bearer contract's names are PascalCase, the bodies' camelCase).</summary>
    public static JsonNode Find(JsonNode node, string name) =>
        node is JsonObject o ? o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

    public static string Str(JsonNode node, string name) =>
        Find(node, name) is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    /// <summary>The claims of the untrusted device claims token (an unsigned JWT) that a contract carries, as JSON; null without one.</summary>
    public static string DeviceClaims(JsonNode contract) => Str(contract, "untrustedClaimsToken")?.Split('.') is [_, var payload, ..]
        ? Find(JsonNode.Parse(Base64Url.DecodeFromChars(payload)), "claims")?.ToJsonString() : null;

    private static IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json", statusCode: status);

    private static IResult Error(int status, string message, string failureType = null) =>
        Json(new JsonObject { ["message"] = message, ["failureType"] = failureType }, status);
}
