/*
 * Tests the parts of sign-in one by one. They cover token parsing and the token provider's
 * validity bookkeeping, the REST fetcher's handling of HTTP status codes and server certificates,
 * profile URL validation, and how the controller login API turns controller answers into user
 * messages or exceptions. TinyController is a minimal HTTPS server on a loopback port with a CA it
 * creates itself. Tests set its Routes to choose each endpoint's status and body, then point
 * clients at its Url and CaPem. ControllerLoginTests builds a fresh controller, temporary folder
 * and login API for every test and removes them on Dispose.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Communication.Http;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Xunit;

namespace Shared.Tests.SignIn;

/// <summary>
/// A controller on loopback HTTPS with a CA of its own, answering each "METHOD /path" with the
/// status and JSON body set in Routes (404 otherwise).
/// </summary>
public sealed class TinyController : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which the constructor reads back into Url.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;

    public TinyController(string serverName = "127.0.0.1")
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a certificate authority in a critical extension, so chain
        // building accepts it as the issuer.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        CaPem = ca.ExportCertificatePem();
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=" + serverName, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(serverName));
        request.CertificateExtensions.Add(names.Build());
        using var issued = request.Create(ca, now.AddDays(-1), now.AddDays(1), [1, 2, 3]);
        // Attaching the key and reloading through PKCS#12 gives a certificate object whose private
        // key SslStream can use for the server handshake.
        _certificate = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        _listener.Start();
        Url = new Uri($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _ = ServeAsync();
    }

    public string CaPem { get; }

    public Uri Url { get; }

    /// <summary>
    /// Keys are the method and request target as they appear on the request line, query included,
    /// for example "POST /path?q=1".
    /// </summary>
    public Dictionary<string, (int Status, string Body)> Routes { get; } = new();

    public void Dispose() => _listener.Stop();

    private async Task ServeAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            // Each connection is served on its own task, so accepting the next one does not wait
            // for it.
            _ = Task.Run(async () =>
            {
                using var _ = client;
                using var tls = new SslStream(client.GetStream());
                try
                {
                    await tls.AuthenticateAsServerAsync(_certificate);
                    var reader = new StreamReader(tls);
                    // The request line is split on spaces: index 0 is the method and index 1 is
                    // the target, as used for the Routes key.
                    var start = (await reader.ReadLineAsync()).Split(' ');
                    var length = 0;
                    for (string line; (line = await reader.ReadLineAsync()) != "";)
                    {
                        // line[15..] drops the 15 characters of "Content-Length:". int.Parse
                        // accepts the leading space that is left.
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
                    }
                    // The body is read and thrown away, so the request is consumed before the
                    // answer is written.
                    if (length > 0) await reader.ReadBlockAsync(new char[length]);
                    // Unknown routes get a 404 with an empty JSON object.
                    var (status, body) = Routes.GetValueOrDefault($"{start[0]} {start[1]}", (404, "{}"));
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // Connection: close makes every connection carry one request and one answer.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Reason\r\nContent-Type: application/json\r\n" +
                                                                 $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(bytes);
                }
                catch (Exception e) when (e is IOException or AuthenticationException)
                {
                }
            });
        }
    }
}

public class TokenTests
{
    /// <summary>
    /// A three-part JWT with header alg none, the payload as base64url JSON and a fixed third
    /// segment. Claims-token and authorization-data parsing accept it in these tests.
    /// </summary>
    public static string Jwt(object payload) =>
        Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload)) + ".sig";

    public static string EntitlementJwt(string id = "e1") => Jwt(new
    {
        jti = id, exp = 2000000000, allocatedIpv4 = "10.250.1.10",
        site = new { id = "s1", name = "office", gateways = new[] { new { name = "gw1", host = "127.0.0.1:1" } } },
        entitlements = new[] { new { name = "office access" } }
    });

    [Fact]
    public void ParseClaimsTokenReadsItsPayload()
    {
        var token = TokenParser.ParseClaimsToken(Jwt(new { jti = "c1", sub = "alice", distinguishedName = "CN=alice", exp = 2000000000 }));

        Assert.Equal(("c1", "alice", "CN=alice"), (token.Info.TokenId, token.Info.Username, token.Info.DistinguishedName));
        // exp is read as Unix seconds in UTC, which gives the asserted date.
        Assert.Equal(new DateTime(2033, 5, 18, 3, 33, 20, DateTimeKind.Utc), token.Info.ExpirationTime);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("a.b")]
    [InlineData("a.!!!.c")]
    [InlineData("a.bm90IGpzb24.c")]
    [InlineData("a.eyJzdWIiOiJhbGljZSJ9.c")]
    public void ParseClaimsTokenRefusesMissingMalformedAndIdlessTokens(string token)
    {
        Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken(token));
    }

    [Fact]
    public void ParseAuthorizationDataReadsEachEntitlementTokenAndRefusesOneWithoutSite()
    {
        var data = TokenParser.ParseAuthorizationData(new AuthorizationResponseContract { EntitlementTokens = [EntitlementJwt()] });

        var token = Assert.Single(data.Tokens);
        Assert.Equal(("office", "gw1", "e1", "10.250.1.10"), (token.SiteInfo.Name, token.SiteInfo.Gateways[0].Name, token.TokenInfo.TokenId, token.TokenInfo.AllocatedIpv4));
        Assert.Equal("office access", Assert.Single(Assert.Single(data.SiteEntitlements).Entitlements).Name);
        // The response carried only entitlement tokens, so no claims token is set.
        Assert.Null(data.ClaimsToken);
        // An entitlement token without a site fails with FormatException, not with
        // InvalidClaimsTokenException.
        Assert.Throws<FormatException>(() => TokenParser.ParseAuthorizationData(
            new AuthorizationResponseContract { EntitlementTokens = [Jwt(new { jti = "e2" })] }));
    }

    [Theory]
    [InlineData("RS256", true, true)]
    [InlineData("RS256", false, false)]
    [InlineData("none", true, false)]
    public void ParseJwtTakesOnlyRs256SignedByTheKey(string algorithm, bool signedByTheKey, bool taken)
    {
        using var key = RSA.Create(1024);
        // When not signed by the key, the token is signed by another new key. The public key
        // passed to ParseJwt is always key's.
        using var signer = signedByTheKey ? key : RSA.Create(1024);
        var data = Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"alg\":\"{algorithm}\"}}")) + "." + Base64Url.EncodeToString("{\"certificate\":\"x\"}"u8);
        // The signature covers the ASCII text "header.payload" with SHA-256 and PKCS#1 v1.5
        // padding, the RS256 scheme.
        var jwt = data + "." + Base64Url.EncodeToString(signer.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // The third row shows that a correct signature does not help a token whose header names
        // none.
        if (taken) Assert.Equal("x", TokenParser.ParseJwt<CertificateContract>(jwt, key.ExportSubjectPublicKeyInfoPem()).Certificate);
        else Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<CertificateContract>(jwt, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Theory]
    [InlineData("c1", 30, true, TokenValidity.Expiring, TokenValidity.Valid)]
    [InlineData("c1", 0, true, TokenValidity.Expired, TokenValidity.Valid)]
    [InlineData("e1", 30, true, TokenValidity.Valid, TokenValidity.Expiring)]
    [InlineData("e1", 0, true, TokenValidity.Valid, TokenValidity.Expired)]
    [InlineData("other", 0, false, TokenValidity.Valid, TokenValidity.Valid)]
    public void UpdateTokenIdMarksOnlyTheHeldTokenWithThatId(string id, int timeLeft, bool held, TokenValidity claims, TokenValidity entitlements)
    {
        var provider = Provider();

        Assert.Equal(held, provider.UpdateTokenId(id, timeLeft));
        Assert.Equal((claims, entitlements), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
    }

    [Fact]
    public void AnExpiredClaimsTokenIsAnnouncedOnceAndNoLaterNoticeMakesItBetter()
    {
        var provider = Provider();
        var expired = 0;
        provider.OnClaimsTokenExpired += () => expired++;

        // An entitlement id is not the claims token's, so false. c1 matches and marks the claims
        // token Expiring.
        Assert.False(provider.RefreshClaimsToken("e1"));
        Assert.True(provider.RefreshClaimsToken("c1"));
        Assert.Equal(TokenValidity.Expiring, provider.ClaimsTokenValidity);
        provider.UpdateTokenId("c1", 0);
        provider.UpdateTokenId("c1", 0);
        // Two expiry notices raise the event only once. Neither the later 60-second notice nor the
        // refresh lifts the token out of Expired.
        provider.UpdateTokenId("c1", 60);
        provider.RefreshClaimsToken("c1");

        Assert.Equal((TokenValidity.Expired, 1), (provider.ClaimsTokenValidity, expired));
        // The entitlement token for site s1 is still found after the claims token expires.
        Assert.Equal("office", provider.GetEntitlementToken("s1").SiteInfo.Name);
    }

    /// <summary>
    /// Holds claims token c1 and entitlement token e1 for site s1.
    /// </summary>
    private static TokenProvider Provider() => new()
    {
        ClaimsToken = TokenParser.ParseClaimsToken(Jwt(new { jti = "c1" })),
        AuthorizationData = TokenParser.ParseAuthorizationData(new AuthorizationResponseContract { EntitlementTokens = [EntitlementJwt()] })
    };
}

public class RestFetcherTests
{
    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(402, typeof(HttpLicenseException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(405, typeof(HttpNotAllowedException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(500, typeof(HttpInternalServerError))]
    [InlineData(503, typeof(HttpException))]
    public void AnErrorStatusThrowsItsHttpExceptionWithTheBodyKept(int status, Type expected)
    {
        using var server = new TinyController();
        var body = "{\"message\":\"Refused.\",\"otpRequired\":true}";
        // The route includes the query, so this also checks that the fetcher sends the path and
        // query unchanged.
        server.Routes["POST /path?q=1"] = (status, body);
        using var fetcher = new RestFetcher(server.Url, server.CaPem, 10, 1, null);

        // Assert.Throws with a type requires exactly that type. The 503 row therefore shows that
        // 503 gives the base HttpException itself.
        var e = Assert.Throws(expected, () => fetcher.Fetch<CertificateContract, object>("POST:/path?q=1", new { a = 1 }, null, 0));

        // The message comes from the body's message field, while Body keeps the raw text.
        Assert.Equal((status, "Refused.", body), (((HttpException)e).StatusCode, e.Message, ((HttpException)e).Body));
    }

    [Theory]
    [InlineData(true, "127.0.0.1", null)]
    [InlineData(false, "127.0.0.1", true)]
    [InlineData(true, "127.0.0.2", false)]
    public void TheServerCertificateMustChainToTheProfileCaAndNameTheServer(bool profileCa, string serverName, bool? invalidCa)
    {
        using var server = new TinyController(serverName);
        // This second controller only supplies a CA that did not issue the server's certificate.
        using var other = new TinyController();
        server.Routes["GET /certificate-authority/ca/"] = (200, JsonSerializer.Serialize(new { certificate = "pem" }));
        using var fetcher = new RestFetcher(server.Url, profileCa ? server.CaPem : other.CaPem, 10, 1, null);

        var e = Record.Exception(() => fetcher.Fetch<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0));

        Assert.Equal(invalidCa, (e as CertificateInvalidException)?.InvalidCa);
        // A null InvalidCa also fits exceptions of other types, so the success row separately
        // asserts that nothing was thrown.
        if (invalidCa == null) Assert.Null(e);
    }
}

public class ProfileUrlTests
{
    /// <summary>
    /// 64 hex characters in mixed case. The parsed config keeps them lowercased.
    /// </summary>
    private const string Fingerprint = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    [Theory]
    [InlineData("evsatix://profile?url=https%3A%2F%2Fvpn.example%3A8443%2Fbase&idp=local&fingerprint=" + Fingerprint + "&name=Work&spa=on",
        "https://vpn.example:8443/base", "Work", "on")]
    [InlineData("https://vpn.example/?idp=local&fingerprint=" + Fingerprint, "https://vpn.example/", null, null)]
    public void AcceptsTheProfileUrlForms(string url, string controller, string name, string spa)
    {
        // Profiles whose fingerprint is in the list are refused as admin-controlled. "0000"
        // matches no fingerprint here.
        var controllerUrl = UrlFormatter.ValidateControllerUrl(url, ["0000"], out var config);

        Assert.Equal(controller, controllerUrl.ToString());
        Assert.Equal(("local", Fingerprint.ToLowerInvariant(), name, spa), (config.IdentityProviderName, config.CaFingerprint, config.ProfileName, config.Spa));
    }

    [Theory]
    [InlineData("evsatix://profile?url=https%3A%2F%2Fvpn.example&idp=local#frag", DisplayMessages.InvalidControllerUrl)]
    [InlineData("evsatix://profile?url=https%3A%2F%2Fvpn.example&idp=\"x\"", DisplayMessages.InvalidControllerUrl)]
    [InlineData("evsatix://profile?url=http%3A%2F%2Fvpn.example&idp=local", DisplayMessages.InvalidControllerUrl)]
    [InlineData("evsatix://profile?idp=local", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://vpn.example/?fingerprint=" + Fingerprint, DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://vpn.example/?idp=local&fingerprint=abc", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://vpn.example/?idp=local&nextFingerprint=xyz", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://vpn.example/?idp=local&fingerprint=" + Fingerprint, DisplayMessages.ProfilesControlledByAdmin)]
    public void RefusesMalformedUnsafeAndAdminControlledUrls(string url, string error)
    {
        var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(url, [Fingerprint.ToLowerInvariant()], out _));

        Assert.Equal(error, e.UserFriendlyError);
    }
}

public class ControllerLoginTests : IDisposable
{
    private readonly TinyController _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("sign-in-").FullName;
    private readonly ControllerLoginApi _api;

    public ControllerLoginTests()
    {
        // By default a full credentials login succeeds. The CA endpoint returns the server's own
        // CA, identity provider local is of type Credentials, authentication gives claims token c1
        // and authorization gives one entitlement token.
        _server.Routes["GET /certificate-authority/ca/"] = (200, JsonSerializer.Serialize(new { certificate = _server.CaPem }));
        _server.Routes["GET /identity-providers/local"] = (200, "{\"id\":\"8c0c7a4e-4d8f-4d36-9d3c-2a9c1b1f0001\",\"name\":\"local\",\"type\":\"Credentials\"}");
        _server.Routes["POST /authentication/"] = (200, JsonSerializer.Serialize(new { claimsToken = TokenTests.Jwt(new { jti = "c1", sub = "alice" }) }));
        _server.Routes["GET /authorization/"] = (200, JsonSerializer.Serialize(new { entitlementTokens = new[] { TokenTests.EntitlementJwt() } }));
        var storage = new SecureStorage(_folder);
        var factory = new SessionLogicFactory(new AppConfiguration(new SettingsManager(_folder, false, false), storage, new PlatformTools()),
            null, new Setup(_folder, new SessionCollection(), storage), null, new SystemInformationProvider(), null, null, ClientType.Desktop, _folder);
        // Cast to the concrete type because the tests call InitializeController and the
        // on-boarding OTP methods on it.
        _api = (ControllerLoginApi)factory.CreateControllerLoginApi();
    }

    public void Dispose()
    {
        _api.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    [Theory]
    [InlineData("POST /authentication/", 401, "{\"message\":\"Invalid username or password.\"}", "Wrong password.")]
    [InlineData("POST /authentication/", 406, "{\"message\":\"Use API 2.\"}", DisplayMessages.ApiIncompatibleError)]
    [InlineData("POST /authentication/", 412, "{\"message\":\"Failed.\",\"otpRequired\":false}", DisplayMessages.OnBoardingFailedError)]
    [InlineData("GET /authorization/", 402, "{\"message\":\"Licence limit.\"}", DisplayMessages.LicenseError)]
    [InlineData("GET /authorization/", 200, "{\"entitlementTokens\":[]}", DisplayMessages.NoEntitlementToken)]
    public async Task ALoginRefusedByTheControllerEndsInItsUserMessage(string route, int status, string body, string message)
    {
        _server.Routes[route] = (status, body);

        var e = await Assert.ThrowsAsync<ErrorMessageException>(() => LoginAsync());

        Assert.Equal(message, e.Message);
        Assert.Equal(status == 402 ? 402 : 0, e.ErrorMessage.Code);
    }

    [Fact]
    public async Task AnOnBoardingOtpRequirementStopsTheLoginWithTheControllersText()
    {
        // A 412 with otpRequired true becomes OnBoardingOtpException with the controller's text
        // and username. The 412 row above, with otpRequired false, gives OnBoardingFailedError
        // instead.
        _server.Routes["POST /authentication/"] = (412, "{\"otpRequired\":true,\"otpMessage\":\"Set up your OTP.\",\"username\":\"bob\"}");

        var e = await Assert.ThrowsAsync<OnBoardingOtpException>(() => LoginAsync());

        Assert.Equal(("Set up your OTP.", "bob"), (e.OtpMessage, e.Username));
    }

    [Theory]
    [InlineData(true, "ca", null, null)]
    [InlineData(true, "wrong", null, DisplayMessages.InvalidCertificateError)]
    [InlineData(true, "wrong", "ca", null)]
    [InlineData(false, "ca", null, DisplayMessages.InvalidCertificateError)]
    public void TheControllerCaMustMatchTheProfileFingerprintOrTheNextOneAndIssueTheServerCertificate(bool ownCa, string fingerprint, string next, string error)
    {
        using var other = new TinyController();
        var ca = ownCa ? _server.CaPem : other.CaPem;
        _server.Routes["GET /certificate-authority/ca/"] = (200, JsonSerializer.Serialize(new { certificate = ca }));
        // null stays null and "ca" becomes the CA's SHA-256 thumbprint in uppercase, which shows
        // that the match ignores case. Any other name gives 64 zeros.
        string Print(string name) => name == null ? null : name == "ca" ? ca.GetSha256ThumbprintLower().ToUpperInvariant() : new string('0', 64);

        var e = Record.Exception(() => _api.InitializeController(new ControllerUrl(_server.Url), Print(fingerprint), "local", Print(next), out _, out _, out _));

        Assert.Equal(error, e?.Message);
        // Any failure here must surface as ErrorMessageException carrying the user message.
        Assert.True(error == null || e is ErrorMessageException);
    }

    [Theory]
    [InlineData("{\"type\":\"Secret\",\"secret\":\"S\",\"barcode\":\"B\",\"otpAuthUrl\":\"U\",\"inputType\":\"Numeric\"}", "{\"type\":\"secret\",\"Secret\":\"S\",\"Barcode\":\"B\",\"OtpAuthUrl\":\"U\",\"InputType\":\"Numeric\"}")]
    [InlineData("{\"type\":\"RadiusChallenge\",\"responseMessage\":\"M\",\"state\":\"T\",\"timeout\":60,\"inputType\":\"Numeric\"}", "{\"type\":\"radiusChallenge\",\"Message\":\"M\",\"State\":\"T\",\"InputType\":\"Numeric\",\"Timeout\":60}")]
    [InlineData("{\"type\":\"Push\",\"sendPassword\":true,\"timeout\":30}", "{\"type\":\"push\",\"SendPassword\":true,\"Timeout\":30}")]
    [InlineData("{\"type\":\"Fido2\",\"challenge\":\"C\",\"isRegistrationFlow\":true}", "{\"type\":\"fido2\",\"Challenge\":\"C\",\"IsRegistrationFlow\":true}")]
    [InlineData("{\"type\":\"Initialized\",\"inputType\":\"Text\"}", "{\"type\":\"noSeed\",\"InputType\":\"Text\"}")]
    [InlineData("{\"type\":\"secret\",\"inputType\":\"Text\"}", "{\"type\":\"noSeed\",\"InputType\":\"Text\"}")]
    public void AnOnBoardingOtpSeedBecomesThePromptItsTypeNames(string answer, string seed)
    {
        _server.Routes["POST /authentication/on-boarding/otp/initialize/"] = (200, answer);
        _api.InitializeController(new ControllerUrl(_server.Url), _server.CaPem.GetSha256ThumbprintLower(), "local", null, out _, out _, out _);

        Assert.Equal(seed, JsonSerializer.Serialize(_api.InitializeOnBoardingOtpSeed()));
    }

    [Fact]
    public async Task AnOnBoardingOtpCancelledWhileTheControllerAnswersKeepsNoTokensEvenWithoutAUsername()
    {
        // The on-boarding OTP endpoint answers like authentication, with the claims token c1.
        _server.Routes["POST /authentication/on-boarding/otp/"] = _server.Routes["POST /authentication/"];
        var storage = new SecureStorage(_folder);
        var tokens = new TokenProvider();
        var certificates = new Shared.Client.Logic.Provider.CertificateProvider(storage, tokens) { CaCertificate = _server.CaPem };
        var api = new ControllerApi(storage, new SystemInformationProvider(), certificates, tokens, null, new DeviceClaimsHandler(null, null),
            new OverrideSrcIpProvider(), 10);
        api.Initialize(new ControllerUrl(_server.Url), _server.CaPem);

        var saml = new SamlProvider(Guid.NewGuid(), "saml") { Token = "response" };
        // Called with a SAML provider, no username and a last argument that always returns true.
        // The call gives null and leaves the token provider without a claims token.
        Assert.Null(await api.ValidateOnBoardingOtpAsync(saml, null, "123456", () => true));
        Assert.Null(tokens.ClaimsToken);
    }

    private Task LoginAsync()
    {
        // For identity provider local, InitializeController gives a CredentialProvider. Its
        // credentials are set before logging in, and the display message given here is the one a
        // 401 shows.
        _api.InitializeController(new ControllerUrl(_server.Url), _server.CaPem.GetSha256ThumbprintLower(), "local", null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials("alice", new SecureBytes("pw", RandomNumberGenerator.GetBytes(32)));
        return _api.LoginAsync(new LoginData { ControllerUrl = new ControllerUrl(_server.Url), IdentityProvider = provider },
            new AuthenticationDisplayMessages("Wrong password."));
    }
}
