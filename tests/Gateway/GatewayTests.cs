using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Tests.EndToEnd;
using Xunit;

namespace Shared.Tests.Gateway;

/// <summary>
/// A signed-in session's site logics as ConnectedLogicFactory makes them, linked to a driver on
/// loopback; a tick runs them in SessionLogic's order on a clock that moves 10 s a tick.
/// </summary>
sealed class Session : IDisposable
{
    /// <summary>
    /// Driver starts listening in its constructor, so its port is known before the factory below is
    /// given it.
    /// </summary>
    public readonly Driver Driver = new();
    public readonly TokenProvider Tokens = new();
    public readonly CertificateProvider Certificates;
    public readonly SiteStatusProvider SiteStatus;
    public readonly SitesLogic Sites;
    public readonly VpnDriverLogic DriverLogic;
    /// <summary>
    /// Temporary folder backing SecureStorage; Dispose deletes it with everything stored in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Session clock in seconds. Tick adds 10 before each run, so the first tick runs at the start
    /// time plus 10.
    /// </summary>
    private double _now = Time.GetTimeInSecondsSinceStart().Seconds;

    /// <summary>
    /// Each name becomes one entitled site, in the order given, through Authorization.
    /// </summary>
    public Session(params string[] sites)
    {
        var storage = new SecureStorage(_folder);
        Certificates = new CertificateProvider(storage, Tokens);
        // Most collaborators are null. Only the token and certificate providers, the device claims
        // handler and a TCP channel to the Driver's port are supplied.
        var factory = new ConnectedLogicFactory(ClientType.Headless, Tokens, Certificates, null, null, new DeviceClaimsHandler(null, null),
            null, null, null, new TcpTextCommunicationFactory("127.0.0.1", Driver.Port), null, null);
        SiteStatus = factory.CreateSiteStatusProvider(null);
        DriverLogic = factory.CreateVpnDriverLogic(SiteStatus);
        Sites = factory.CreateSitesLogic(Tokens, null, SiteStatus);
        // Authentication is set first, so a claims token with id c1 is in place before the
        // entitlements arrive.
        Tokens.AuthenticationData = new AuthenticationData(Claims("c1"), null, null, null, null, null, false, false, null, 0, false);
        Tokens.AuthorizationData = Authorization("e", sites);
        // The VPN certificate is stored and then read back into the provider. With the CA
        // certificate set below, the deploy carries VPN PEM and CA PEM, which the first test
        // checks.
        storage.StoreClientCertificate("vpn", "VPN PEM");
        Certificates.RetrieveVpnCertificate(null, storage, "vpn");
        Certificates.CaCertificate = "CA PEM";
    }

    /// <summary>
    /// Builds a claims token with the given id for subject alice. Assigning a new one to
    /// Tokens.ClaimsToken is how tests make the client update its tokens.
    /// </summary>
    public static ClaimsToken Claims(string id) => TokenParser.ParseClaimsToken(Jwt(new { jti = id, sub = "alice" }));

    public static AuthorizationData Authorization(string id, params string[] sites) =>
        TokenParser.ParseAuthorizationData(new AuthorizationResponseContract
        {
            EntitlementTokens = sites.Select((site, i) => Jwt(new
            {
                jti = id + site, allocatedIpv4 = $"10.0.0.{i + 2}",
                site = new
                {
                    id = "id-" + site, name = site, apiVersion = 2, routes = new[] { $"10.{i + 1}.0.0/16" },
                    gateways = new[] { new { name = site + "-1", host = site + ".test:443", vpnProtocol = "Dtls", weight = 1 } }
                }
            })).ToList()
        });

    /// <summary>
    /// The driver logic runs first, then the sites logic gets the site list and whether it changed
    /// since the last read. The synchronous wait keeps ticks from overlapping.
    /// </summary>
    public void Tick()
    {
        var now = new Time(_now += 10);
        DriverLogic.Process(now);
        var changed = SiteStatus.GetSitesOnChange(out var sites);
        Sites.SynchronizeSitesAsync(sites, changed, now).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ticks before each check, so a condition can only become true as the logics advance; what
    /// describes the awaited state if the wait gives up.
    /// </summary>
    public void Until(Func<bool> condition, string what) => Programs.WaitFor(() => { Tick(); return condition(); }, what);

    /// <summary>
    /// True only when exactly that many sites are connected and the sites logic is idle, so a login
    /// or update still in flight counts as not logged in.
    /// </summary>
    public bool LoggedIn(int sites) => Sites.GetSites().Count(site => site.Status == "connected") == sites && Sites.Status == LogicStatus.Idle;

    /// <summary>
    /// Tears down in the reverse order of dependence: sites logic, driver logic, listener, then the
    /// folder.
    /// </summary>
    public void Dispose()
    {
        Sites.DisposeAsync();
        DriverLogic.Dispose();
        Driver.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// A three-part token whose middle part is the base64url JSON of payload; the first and last
    /// parts are fixed.
    /// </summary>
    private static string Jwt(object payload) => "e30." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload)) + ".x";
}

/// <summary>
/// The driver's end of the link: answers requests (log-extra-info never), reports each deployed site connected through its
/// first gateway, and answers a gateway request with Answer(site, method)'s error code (null: success; -1: no answer).
/// </summary>
sealed class Driver : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back through Port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Every parsed line from the client, in arrival order, across all connections.
    /// </summary>
    private readonly List<JsonNode> _received = new();
    /// <summary>
    /// Writer to the most recently accepted connection. It is replaced on each accept, so
    /// notifications always go to the newest one.
    /// </summary>
    private StreamWriter _writer;
    /// <summary>
    /// By default every gateway request succeeds.
    /// </summary>
    public Func<string, string, int?> Answer = (_, _) => null;

    /// <summary>
    /// The accept loop runs on a pool thread with no exit condition; once Dispose stops the
    /// listener, the next accept throws and that task ends.
    /// </summary>
    public Driver()
    {
        _listener.Start();
        Task.Run(() =>
        {
            while (true) Serve(_listener.AcceptTcpClient());
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Returns the params of every message with that method. The lock is needed because the reader
    /// task adds messages while tests read them.
    /// </summary>
    public List<JsonNode> Received(string method)
    {
        lock (_received) return _received.Where(m => (string)m["method"] == method).Select(m => m["params"]).ToList();
    }

    /// <summary>
    /// The messages the client forwarded to a site through send-to, oldest first; this is how tests
    /// see gateway traffic such as login.
    /// </summary>
    public List<JsonNode> Requests(string site) =>
        Received("send-to").Where(p => (string)p["siteId"] == site).Select(p => p["message"]).ToList();

    /// <summary>
    /// Sends a JSON-RPC notification with no id. It needs a connected client for _writer, and it
    /// locks on this together with the replies in Handle so that lines never interleave.
    /// </summary>
    public void Notify(string method, JsonNode parameters)
    {
        lock (this) _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters }.ToJsonString());
    }

    public void Dispose() => _listener.Stop();

    private void Serve(TcpClient client)
    {
        var reader = new StreamReader(client.GetStream());
        // No byte order mark, so the first line is plain JSON; AutoFlush sends each line at once.
        lock (this) _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        Task.Run(() =>
        {
            try
            {
                while (reader.ReadLine() is { } line) Handle(JsonNode.Parse(line));
            }
            catch (IOException)
            {
            }
        });
    }

    /// <summary>
    /// Records the message, acknowledges it, then acts on its method: a deploy triggers a status
    /// notification and a send-to with an id gets a gateway reply.
    /// </summary>
    private void Handle(JsonNode message)
    {
        lock (_received) _received.Add(message);
        var parameters = message["params"];
        // Every request except log-extra-info gets result 0. Leaving that one unanswered lets a
        // test wait for the client's own timeout.
        if (message["id"] != null && (string)message["method"] != "log-extra-info")
        {
            lock (this) _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"].DeepClone(), ["result"] = 0 }.ToJsonString());
        }
        if ((string)message["method"] == "deploy")
        {
            var sites = new JsonObject();
            foreach (var site in parameters["sites"].AsArray())
            {
                // Keyed by site name and reported connected through the id of the site's first
                // gateway, such as lab-1.
                sites[(string)site["name"]] = new JsonObject { ["status"] = "connected", ["gatewayId"] = site["gateways"][0]["id"].DeepClone() };
            }
            Notify("status", new JsonObject { ["sites"] = sites });
        }
        // Only send-to requests whose inner message has an id get a gateway reply; every other
        // message stops here.
        if ((string)message["method"] != "send-to" || parameters["message"]["id"] is not { } id) return;
        var code = Answer((string)parameters["siteId"], (string)parameters["message"]["method"]);
        // An answer of -1 leaves the request unanswered, so the client has to time it out.
        if (code == -1) return;
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        // With code null the reply is {"result":true}; with code 3 it is an error object with code
        // 3 and message refused.
        reply[code == null ? "result" : "error"] = code == null ? true : new JsonObject { ["code"] = code, ["message"] = "refused" };
        // Its twin with an error for a site not deployed first: only a channel that takes other
        // sites' messages sees it.
        var twin = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = 1, ["message"] = "not yours" } };
        Notify("send-to", new JsonObject { ["id"] = "staticid", ["siteId"] = "elsewhere", ["message"] = twin });
        // The real reply goes after the twin, under the requesting site's id.
        Notify("send-to", new JsonObject { ["id"] = "staticid", ["siteId"] = parameters["siteId"].DeepClone(), ["message"] = reply });
    }
}

/// <summary>
/// Each test owns its Session and disposes it with using, so the listener, the logics and the
/// folder do not outlive the test.
/// </summary>
public class GatewayTests
{
    [Fact]
    public void TheTokensSitesAreDeployedAndEachGatewayLogsInUpdatesTokensAndHearsOfUnreachableSites()
    {
        // Office is site 0 and lab is site 1 of the entitlements.
        using var session = new Session("office", "lab");
        session.Until(() => session.LoggedIn(2), "both gateways to log in");

        // The session ticks many times, yet only one deploy is sent.
        var deployed = Assert.Single(session.Driver.Received("deploy"));
        Assert.Equal("VPN PEM", (string)deployed["vpnCertificate"]);
        Assert.Equal("CA PEM", (string)deployed["caCertificate"]);
        Assert.Equal(("{'name':'lab','allocatedIpv4':'10.0.0.3','allocatedIpv6':null,'gateways':[{'id':'lab-1','address':'lab.test:443'," +
            "'protocol':'dtls','weight':1}],'connectionBrokers':[],'entitlementBasedRouting':false,'routes':['10.2.0.0/16'],'excludedRoutes':[]," +
            "'spaConfigWithMode':null}").Replace('\'', '"'), deployed["sites"][1].ToJsonString());
        // Each gateway gets exactly one login, carrying the current claims token and that site's
        // own entitlement token.
        foreach (var site in new[] { "office", "lab" })
        {
            var login = Assert.Single(session.Driver.Requests(site));
            Assert.Equal("login", (string)login["method"]);
            Assert.Equal(session.Tokens.ClaimsToken.Token, (string)login["params"]["ClaimsToken"]);
            Assert.Equal(session.Tokens.GetEntitlementToken(site).Raw, (string)login["params"]["EntitlementToken"]);
            Assert.Equal(2, (int)login["params"]["version"]);
        }

        // Office is told that lab is unreachable; lab receives no such message, as the last
        // assertion shows.
        session.Sites.NotifySitesUnreachableUpdated(["office"], ["lab"]);
        // A new claims token makes both gateways send update-tokens.
        session.Tokens.ClaimsToken = Session.Claims("c2");
        // Three office requests with both sites connected means both the update and the notice
        // went out.
        session.Until(() => session.Driver.Requests("office").Count == 3 && session.LoggedIn(2), "the update and the unreachable sites");

        var office = session.Driver.Requests("office");
        // On office, update-tokens comes before unreachable-sites.
        Assert.Equal(["login", "update-tokens", "unreachable-sites"], office.Select(m => (string)m["method"]));
        Assert.Equal(session.Tokens.ClaimsToken.Token, (string)office[1]["params"]["ClaimsToken"]);
        Assert.Equal("""{"sites":["lab"],"version":2}""", office[2]["params"].ToJsonString());
        Assert.Equal(["login", "update-tokens"], session.Driver.Requests("lab").Select(m => (string)m["method"]));
    }

    [Theory]
    [InlineData(0, TokenValidity.Valid, TokenValidity.Valid)] // NoSession
    [InlineData(1, TokenValidity.Valid, TokenValidity.Valid)] // ServerError
    [InlineData(9, TokenValidity.Valid, TokenValidity.Valid)] // UntrustedClaimsTokenInvalid
    [InlineData(3, TokenValidity.Expiring, TokenValidity.Valid)] // ClaimsTokenInvalid
    [InlineData(5, TokenValidity.Expired, TokenValidity.Valid)] // ClaimsTokenExpired
    [InlineData(8, TokenValidity.Expired, TokenValidity.Valid)] // ClaimsTokenRevoked
    [InlineData(4, TokenValidity.Valid, TokenValidity.Expired)] // EntitlementTokenInvalid
    [InlineData(6, TokenValidity.Valid, TokenValidity.Expired)] // EntitlementTokenExpired
    [InlineData(7, TokenValidity.Valid, TokenValidity.Expired)] // EntitlementTokenRevoked
    public void ARefusedLoginMarksTheTokenItBlamesAndTheNextLoginWaitsForANewOne(int code, TokenValidity claims, TokenValidity entitlements)
    {
        using var session = new Session("office");
        // Only the first login is refused with the given code; every later request succeeds.
        session.Driver.Answer = (_, _) => session.Driver.Requests("office").Count == 1 ? code : null;
        // When neither token is blamed, both stay Valid and the client logs in again with the same
        // tokens, so two logins are expected. Otherwise the client waits with a single login.
        var retried = claims == entitlements;
        session.Until(() => session.Tokens.ClaimsTokenValidity == claims && session.Tokens.EntitlementTokensValidity == entitlements &&
                            session.Driver.Requests("office").Count == (retried ? 2 : 1), "the refusal to be handled");
        if (!retried)
        {
            // Fifty seconds of session time pass with the blamed token still marked, and no second
            // login goes out.
            for (var i = 0; i < 5; i++) session.Tick();
            Assert.Single(session.Driver.Requests("office"));
            // Fresh tokens clear the mark and let the next login through.
            session.Tokens.ClaimsToken = Session.Claims("c2");
            session.Tokens.AuthorizationData = Session.Authorization("f", "office");
        }
        session.Until(() => session.LoggedIn(1), "the gateway to log in");

        // The login that succeeded carries the current tokens, which for a blamed token are the
        // replacements.
        var login = session.Driver.Requests("office").Last()["params"];
        Assert.Equal(session.Tokens.ClaimsToken.Token, (string)login["ClaimsToken"]);
        Assert.Equal(session.Tokens.GetEntitlementToken("office").Raw, (string)login["EntitlementToken"]);
    }

    [Fact]
    public void ALoginTheGatewayLeavesUnansweredEndsAtItsTimeoutAndIsSentAgain()
    {
        using var session = new Session("office");
        // The first login is never answered.
        session.Driver.Answer = (_, _) => session.Driver.Requests("office").Count == 1 ? -1 : null;
        session.Until(() => session.LoggedIn(1), "the second login");
        // The client cancels the hung login with $/cancelRequest before sending a new one.
        Assert.Equal(["login", "$/cancelRequest", "login"], session.Driver.Requests("office").Select(m => (string)m["method"]));
    }

    [Fact]
    public void ALoginWithoutAClaimsTokenIsSentOnceOneArrives()
    {
        // There is no authentication data yet, so at the first Process there is no claims token to
        // log in with.
        var tokens = new TokenProvider();
        var channel = new Channel();
        // The gateway logic on its own, over Channel, which is connected from the start and never
        // answers.
        var logic = new GatewayLogic("office", "office-1", "office", channel, tokens, new DeviceClaimsHandler(null, null),
            new RetryTimer(1, RetryTimer.Behavior.Inactive), new RetryTimer(3, RetryTimer.Behavior.Inactive));
        logic.Process(new Time(1));
        tokens.AuthenticationData = new AuthenticationData(Session.Claims("c1"), null, null, null, null, null, false, false, null, 0, false);
        logic.Process(new Time(2));
        // One login only: none at time 1, then one at time 2 once the token has arrived.
        Assert.Equal(["login"], channel.Sent);
    }

    [Fact]
    public void AGatewayThatLostTheSessionOnATokenUpdateIsLoggedInAgain()
    {
        using var session = new Session("office");
        session.Until(() => session.LoggedIn(1), "the gateway to log in");
        // Update-tokens is refused with 0, the code the theory above labels NoSession; logins
        // still succeed.
        session.Driver.Answer = (_, method) => method == "update-tokens" ? 0 : null;
        // New entitlements with ids starting with f trigger the update.
        session.Tokens.AuthorizationData = Session.Authorization("f", "office");
        session.Until(() => session.Driver.Requests("office").Count == 3 && session.LoggedIn(1), "the login after the update");

        var requests = session.Driver.Requests("office");
        Assert.Equal(["login", "update-tokens", "login"], requests.Select(m => (string)m["method"]));
        // Both the update and the new login carry the new entitlement token.
        Assert.All(requests.Skip(1), m => Assert.Equal(session.Tokens.GetEntitlementToken("office").Raw, (string)m["params"]["EntitlementToken"]));
    }

    [Fact]
    public void ASendToErrorEndsOnlyItsSitesChannelWhichLogsInAgain()
    {
        using var session = new Session("office", "lab");
        session.Until(() => session.LoggedIn(2), "both gateways to log in");
        // A send-to-error notification for lab only.
        session.Driver.Notify("send-to-error", new JsonObject { ["id"] = "staticid", ["siteId"] = "lab" });
        session.Until(() => session.Driver.Requests("lab").Count == 2 && session.LoggedIn(2), "lab's gateway to log in again");
        // Office's channel was untouched and still shows one login.
        Assert.Single(session.Driver.Requests("office"));
    }

    [Fact]
    public void TheTunnelOfAGatewayThatDoesNotLetTheClientLogInIsDropped()
    {
        using var session = new Session("lab");
        // Every gateway request is refused with 1, the code labelled ServerError above.
        session.Driver.Answer = (_, _) => 1;
        session.Until(() => session.Driver.Received("disconnect").Count > 0, "the tunnel to be dropped");
        // The disconnect names the site and the gateway that Driver reported as connected.
        Assert.Equal("""{"id":"staticid","site-id":"lab","gw-id":"lab-1"}""", session.Driver.Received("disconnect")[0].ToJsonString());
    }

    [Theory]
    [InlineData("suspended")]
    [InlineData("signed out")]
    [InlineData("claims token expired")]
    [InlineData("no VPN certificate")]
    [InlineData("no CA certificate")]
    public void NothingIsDeployedWhileAPrerequisiteIsMissing(string missing)
    {
        using var session = new Session("office");
        // Each case removes one prerequisite after construction, before any tick.
        switch (missing)
        {
            case "suspended": session.SiteStatus.Suspended = true; break;
            case "signed out": session.Tokens.ClaimsToken = null; break;
            case "claims token expired": session.Tokens.UpdateTokenId("c1", 0); break;
            case "no VPN certificate": session.Certificates.CleanLoginTokens(); break;
            default: session.Certificates.CaCertificate = null; break;
        }
        // Three ticks are thirty seconds of session time.
        for (var i = 0; i < 3; i++) session.Tick();
        Assert.Empty(session.Driver.Received("hello"));
        Assert.Empty(session.Driver.Received("deploy"));
    }

    [Fact]
    public void ADriverErrorForTheClientCertificateAsksForANewOne()
    {
        using var session = new Session("office");
        session.Until(() => session.LoggedIn(1), "the gateway to log in");
        // An error notification with code 1 is what the client treats as a client certificate
        // problem here.
        session.Driver.Notify("error", new JsonObject { ["code"] = 1, ["message"] = "bad certificate" });
        // Polled without ticking, so handling the notification alone sets the renewal request.
        Programs.WaitFor(() => session.Certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert, "the renewal request");
    }

    [Fact]
    public void ARequestTheDriverLeavesUnansweredEndsAtItsTimeout()
    {
        using var session = new Session("office");
        session.Until(() => session.LoggedIn(1), "the gateway to log in");
        // LogExtraInfo waits on a request that Driver never answers, yet it must still return
        // within 10 s on a pool thread.
        Assert.True(Task.Run(session.DriverLogic.LogExtraInfo).Wait(10000));
    }

    /// <summary>
    /// A control channel that is connected at once and never answers; it notes what is sent.
    /// </summary>
    private sealed class Channel : IControlChannelFactory, IControlChannelClient
    {
        /// <summary>
        /// Names of what was sent, in order.
        /// </summary>
        public readonly List<string> Sent = new();
        public Connection Connection => Connection.Connected;
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic) => this;
        public void CleanUp() { }
        public void Dispose() { }
        public void BeginSendUnreachableSites(IEnumerable<string> siteNames) => Sent.Add("unreachable-sites");

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Sent.Add("login");
            return new ControlChannelRequestHandler("office");
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Sent.Add("update-tokens");
            return new ControlChannelRequestHandler("office");
        }
    }
}
