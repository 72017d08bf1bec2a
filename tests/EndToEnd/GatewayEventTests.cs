/*
 * Starts the client service and its programs, signs in through the UI connection, then types
 * gateway events on a console. Each test checks that an event becomes a pending user action in the
 * UI state, that answering it succeeds, and that the expected controller request or gateway line
 * then appears in the programs' output. Every test first calls one of the sign-in helpers, which
 * create _programs and _ui, and Dispose closes both. Because output only grows, the tests count a
 * line before and after a step to tell a new request from an earlier one.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// A signed-in session from the start, with the gateways pushing events typed on the stand-in's console.
/// </summary>
public class GatewayEventTests : IDisposable
{
    /// <summary>
    /// Matched by occurrence count in the programs' output: the first three are controller requests
    /// logged with their status, the last is the lab site's gateway line when tokens are pushed to
    /// it.
    /// </summary>
    private const string EnterPassword = "POST /authentication/enter-password -> 200", Otp = "POST /authentication/otp/ -> 200",
        SignInAgain = "POST /authentication/ -> 200", LabUpdated = "lab: tokens updated";

    /// <summary>
    /// Set by SignIn or CertificateSession and null until a test signs in, which is why Dispose
    /// uses null-conditional calls.
    /// </summary>
    private Programs _programs;
    private Ui _ui;

    /// <summary>
    /// Closes the UI connection before the programs it talks to; either may still be null if a test
    /// failed before signing in.
    /// </summary>
    public void Dispose()
    {
        _ui?.Dispose();
        _programs?.Dispose();
    }

    /// <summary>
    /// One session runs through each remedy kind in turn: message, reason, MFA code, password, a
    /// one-of group, then the push and FIDO2 providers.
    /// </summary>
    [Fact]
    public void RemedyActionsBecomeUserActionsWhoseAnswersReachTheController()
    {
        SignInWithPassword("alice");

        // While the driver has paused the client, remedies wait.
        _programs.Type("pause", onDriver: true);
        // Waiting for the service log makes sure the pause is in effect before the remedy is
        // typed, so the checks below really test a paused client.
        Programs.WaitFor(() => _programs.ReadServiceLog().Contains("'Pause' received from the driver."), "the pause");
        _programs.Type("gw3 display-message Hello");
        Programs.WaitFor(() => _programs.ReadServiceLog().Contains("Display Message remedy action is received"), "the remedy");
        // The fixed sleep gives a paused client time to show the action; the null check after it
        // proves the remedy was held back.
        Thread.Sleep(2000);
        Assert.Null(Action(_ui.State, "displayMessage"));
        _programs.Type("resume", onDriver: true);
        // The line is null because the remedy was already typed; Push only waits for it to appear
        // once the client resumes.
        var id = Push(null, "displayMessage");
        // No request is passed, so Answer checks only that the response succeeds and that the
        // action leaves pendingActions.
        Answer(id, "respondMessage", new { id }, null);

        id = Push("gw3 reason", "reason");
        // Each pair is a call and the active flag expected after it. triggerUserActionBack leaves
        // the action pending but inactive, so Action(s, "reason") must still find it there.
        foreach (var (method, active) in new[] { ("activateUserAction", true), ("deactivateUserAction", false), ("activateUserAction", true), ("triggerUserActionBack", false) })
        {
            _ui.Call(method, new { id });
            _ui.WaitForState(s => (bool)Action(s, "reason")["active"] == active, method);
        }
        Answer(id, "respondReason", new { id, reason = "Maintenance" }, EnterPassword);

        id = Push("gw3 otp-authentication", "mfa");
        _ui.Call("respondMfaCode", new { id, pin = "000000" });
        // A wrong code keeps the action pending with errorMessage set instead of ending it.
        _ui.WaitForState(s => Action(s, "mfa")?["errorMessage"] != null, "the wrong code's error");
        // The baseline is taken before the right code is sent, so the wait below counts only
        // updates from this sign-in and needs at least two of them.
        int updates = Count("tokens updated");
        Answer(id, "respondMfaCode", new { id, pin = Totp("alice") }, Otp);
        Programs.WaitFor(() => Count("tokens updated") >= updates + 2, "the new claims token at the gateways");

        id = Push("gw3 password-authentication", "enterPasswordCredentials");
        _ui.Call("respondEnterPassword", new { id, password = "wrong" });
        _ui.WaitForState(s => (string)Action(s, "enterPasswordCredentials")?["errorMessage"]?["message"] == "Invalid username or password.", "the wrong password's error");
        Answer(id, "respondEnterPassword", new { id, password = "alice" }, EnterPassword);

        // Before the answer, the group shows both a password action and an mfa action; answering
        // the password must end the mfa action too.
        id = Push("gw3 remedy-actions-one-of", "enterPasswordCredentials");
        Assert.NotNull(Action(_ui.State, "mfa"));
        Answer(id, "respondEnterPassword", new { id, password = "alice" }, EnterPassword);
        _ui.WaitForState(s => Action(s, "mfa") == null, "the other action of the group to end");

        foreach (var (provider, method) in new[] { ("push", "respondMfaPush"), ("fido2", "respondMfaFido2"), ("fido2", "respondMfaFido2Pin") })
        {
            id = Push("gw3 otp-authentication " + provider, "mfa");
            // Only the Pin variant sends a pin; the cast to object lets both branches of the
            // conditional share one type.
            Answer(id, method, method.EndsWith("Pin") ? new { id, pin = "1234" } : (object)new { id }, Otp);
        }
    }

    [Fact]
    public void CertificateRemedyAndRenewalSignWithTheCertificate()
    {
        // A certificate session with no device PIN, so the private key sits with the certificate
        // in the user store.
        CertificateSession((u, thumbprint) => u.Call("loginCertificate", new { thumbprint }));

        var id = Push("gw3 password-authentication", "enterPasswordCertificate");
        // The baseline lets the wait below see the lab gateway's update that follows this remedy's
        // sign-in.
        int updates = Count(LabUpdated);
        Answer(id, "respondEnterPasswordCertificate", new { id }, EnterPassword);
        Programs.WaitFor(() => Count(LabUpdated) > updates, "the new claims token at the gateway");

        // One refusal is queued before the revocation and another after it. The renewal answered
        // without a PIN must then end in an error, and the PIN answer succeeds with a new sign-in.
        Refuse();
        id = Push("gw3 token-revocation", "renewCertificate");
        Refuse();
        _ui.Call("respondRenewCertificate", new { id });
        _ui.WaitForState(s => Action(s, "renewCertificate")?["errorMessage"] != null, "the refused renewal's error");
        Answer(id, "respondRenewCertificatePin", new { id, pin = "1234" }, SignInAgain);
    }

    [Fact]
    public void ACertificateRemedyAsksForThePinGivenAtSignInAndNotKept()
    {
        CertificateSession((u, thumbprint) =>
        {
            u.Call("loginCertificate", new { thumbprint });
            // Signing in with the key on the device is a two-step exchange: the PIN is sent only
            // after the form reports showPinUi.
            u.WaitForState(s => (bool?)Action(s, "CertificateLoginAction")?["showPinUi"] == true, "the PIN prompt");
            u.Call("loginCertificatePin", new { pin = "1234" });
        }, devicePin: "1234");

        // The action type ends in Pin because the PIN from sign-in was not kept, so the answer has
        // to carry it again.
        var id = Push("gw3 password-authentication", "enterPasswordCertificatePin");
        Answer(id, "respondEnterPasswordCertificate", new { id, pin = "1234" }, EnterPassword);
    }

    [Fact]
    public void ExternalRemedyAndRenewalSignInAgainInTheBrowser()
    {
        SignIn("Saml", "alice", u =>
        {
            u.Call("loginSaml");
            // The first samlLink notification belongs to the sign-in.
            Browser(1);
        });

        var id = Push("gw3 password-authentication", "enterPasswordExternal");
        int updates = Count(LabUpdated);
        // Answer is not used here, because the remedy completes only after the browser step that
        // the second link starts.
        _ui.Call("respondEnterPasswordExternal", new { id });
        Browser(2);
        // The EnterPassword request shows that the remedy's browser sign-in reached the
        // controller.
        Programs.WaitFor(() => _programs.Output.Contains(EnterPassword), "the remedy's sign-in");
        _ui.WaitForState(s => Action(s, "enterPasswordExternal") == null, "the remedy to end");
        Programs.WaitFor(() => Count(LabUpdated) > updates, "the new claims token at the gateway");

        id = Push("gw3 token-revocation", "renewExternal");
        int signIns = Count(SignInAgain);
        _ui.Call("respondRenewExternal", new { id });
        // The renewal raises the third SAML link.
        Browser(3);
        Programs.WaitFor(() => Count(SignInAgain) > signIns, "the renewed sign-in");
        _ui.WaitForState(s => Action(s, "renewExternal") == null, "the renewal to end");
    }

    [Fact]
    public void MessagesPasswordExpiryAndAppsReachTheUi()
    {
        // Signs in as erin on the office site; the checks that follow expect a password-expiry
        // notice and a message of the day to be pending already.
        SignInWithPassword("erin", "office");

        Assert.Equal("Your password expires soon.", (string)Action(_ui.State, "passwordExpiration")["message"]);
        // These two actions have fixed ids, not ids generated per event.
        Answer("password-expiration", "respondMessage", new { id = "password-expiration" }, null);
        Answer("message-of-the-day", "respondMotd", new { id = "message-of-the-day" }, null);

        _programs.Type("app-update Wiki");
        // Only shortcuts with an id are counted; two are expected, one of them Wiki from the
        // office site.
        var state = _ui.WaitForState(s => s["appShortcuts"]?.AsArray().Count(a => a["id"] != null) == 2, "the apps");
        Assert.Contains(state["appShortcuts"].AsArray(), a => (string)a["name"] == "Wiki" && (string)a["source"] == "office");
        _ui.Call("appTriggered", new { id = "example-app" });
        // Triggering a web app yields a webLink notification carrying its URL.
        Programs.WaitFor(() => _ui.Notifications("webLink").Any(n => (string)n["url"] == "https://127.0.0.1/example"), "the web app to open");
        foreach (var method in new[] { "respondUnsupportedShortcut", "appCancelled" })
        {
            // The ssh app reports success yet raises an unsupportedShortcut action. Each pass
            // closes it a different way, the second by cancelling.
            Assert.True((bool)_ui.Call("appTriggered", new { id = "example-ssh" })["result"]["success"]);
            var id = Push(null, "unsupportedShortcut");
            Answer(id, method, new { id }, null);
        }

        _programs.Type("send-logs");
        // Exactly one zip must appear in the logs folder, so a second upload from the same command
        // would fail this wait.
        Programs.WaitFor(() => Directory.Exists(Path.Combine(_programs.Folder, "logs")) &&
                               Directory.GetFiles(Path.Combine(_programs.Folder, "logs"), "*.zip").Length == 1, "the uploaded logs");
    }

    [Fact]
    public void TokenEventsRenewTokensWithTheControllerAndResendThemToTheGateways()
    {
        SignInWithPassword("alice");

        // A removed session is logged in again rather than updated.
        foreach (var (line, request, gateway) in new[] { ("gw3 token-renewal-notification", "GET /authentication/refresh-token -> 200", LabUpdated),
                     ("gw3 token-revocation entitlement", "GET /authorization/ -> 200", LabUpdated),
                     ("gw3 session-removed", SignInAgain, "lab: session of alice") })
        {
            int requests = Count(request), updates = Count(gateway);
            _programs.Type(line);
            Programs.WaitFor(() => Count(request) > requests && Count(gateway) > updates, line);
        }

        // Captures which of gw1 and gw2 carries the office site, so the relay can move it to the
        // other one.
        var office = new Regex(@"\[(gw\d)\] office: session of alice");
        Programs.WaitFor(() => office.IsMatch(_programs.Output), "the office site's session");
        var used = office.Match(_programs.Output).Groups[1].Value;
        var other = used == "gw1" ? "gw2" : "gw1";
        // The redeploy rebuilds every site's tunnel, and each logs in again.
        int labSessions = Count("lab: session of alice");
        _programs.Type($"{used} gateway-config-relay {other}");
        // Up to 60 seconds are allowed, since both sites have to log in again.
        Programs.WaitFor(() => _programs.Output.Contains($"[{other}] office: session of alice") && Count("lab: session of alice") > labSessions,
            "the site at its new gateway and the other site again", 60);

        // With the next sign-in refused, the revocation asks for credentials. A wrong password
        // shows an error and the right one signs in again.
        Refuse();
        var id = Push($"{other} token-revocation", "renewCredentials");
        _ui.Call("respondRenewCredentials", new { id, password = "wrong" });
        _ui.WaitForState(s => Action(s, "renewCredentials")?["errorMessage"] != null, "the wrong password's error");
        Answer(id, "respondRenewCredentials", new { id, password = "alice" }, SignInAgain);
    }

    [Fact]
    public void ExpiringTokensAreRenewedAndTheSessionStaysUp()
    {
        // An 8-second claims token forces repeated renewals. Three distinct claims-token values in
        // the lab lines mean at least two renewals, and the session must stay Connected with no
        // lab close.
        SignInWithPassword("alice", data: data => data["claimsTokenSeconds"] = 8);

        Programs.WaitFor(() => Regex.Matches(_programs.Output, @"lab: tokens updated \(claims token (\S+)").Select(m => m.Groups[1].Value).Distinct().Count() >= 3,
            "the gateway to get renewed tokens");
        Assert.Equal("Connected", (string)_ui.State["connectionStatus"]);
        Assert.DoesNotContain("lab: closed", _programs.Output);
    }

    /// <summary>
    /// With a PIN, the key is on the key device stand-in and the store holds the certificate only.
    /// </summary>
    private void CertificateSession(Action<Ui, string> signIn, string devicePin = null)
    {
        // Self-signed certificate valid from a day before now to a day after, so clock drift does
        // not matter.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The thumbprint is the lowercase hex SHA-256 of the DER bytes; it names the key file and
        // is what loginCertificate is given.
        var thumbprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        // Created here so that SignIn's ??= keeps this instance and the files written into its
        // folder.
        _programs = new Programs();
        if (devicePin != null)
        {
            var keyDevice = Directory.CreateDirectory(Path.Combine(_programs.Folder, "home", ".local", "share", "key-device"));
            // The PFX holding the private key is protected with the device PIN and named after the
            // thumbprint.
            File.WriteAllBytes(Path.Combine(keyDevice.FullName, thumbprint + ".p12"), certificate.Export(X509ContentType.Pfx, devicePin));
        }
        // With a PIN, the store gets a copy loaded from RawData, which carries the certificate
        // alone; without one, the certificate with its key is stored.
        using var stored = devicePin == null ? certificate : X509CertificateLoader.LoadCertificate(certificate.RawData);
        _programs.AddUserCertificate(stored);
        SignIn("Certificate", "alice", u => signIn(u, thumbprint));
    }

    /// <summary>
    /// The password is the user name, as the controller's test accounts expect.
    /// </summary>
    private void SignInWithPassword(string user, string site = "lab", Action<JsonNode> data = null) =>
        SignIn("Credentials", user, ui => ui.Call("loginCredentials", new { username = user, password = user }), site, data);

    /// <summary>
    /// Creates the programs only if none exist, starts the service, connects the UI and points it
    /// at the profile of the given kind. It waits for any login form, runs the test's own sign-in
    /// step, then waits for the Connected state and for the site's gateway session line.
    /// </summary>
    private void SignIn(string kind, string user, Action<Ui> signIn, string site = "lab", Action<JsonNode> data = null)
    {
        _programs ??= new Programs(data);
        _programs.StartService();
        _ui = new Ui(_programs.UiPort);
        _ui.Call("ready", new { autoLogin = true });
        _ui.Call("setMimeUrl", new { url = _programs.ProfileUrl(kind), autoLogin = true });
        _ui.WaitForState(s => s["pendingActions"]?.AsArray().Any(a => ((string)a["type"]).EndsWith("LoginAction")) == true, "the sign-in form");
        signIn(_ui);
        _ui.WaitForState(s => (string)s["connectionStatus"] == "Connected", "the session");
        Programs.WaitFor(() => _programs.Output.Contains($"{site}: session of {user}"), "the gateway's session");
    }

    /// <summary>
    /// Types a gateway event and returns the id of the user action it becomes.
    /// </summary>
    private string Push(string line, string type)
    {
        // A null line means the event was already typed, so Push only waits.
        if (line != null)
        {
            _programs.Type(line);
        }
        // WaitForState returns the state in which the action first appeared, and the id is read
        // from that state.
        return (string)Action(_ui.WaitForState(s => Action(s, type) != null, type), type)["id"];
    }

    /// <summary>
    /// Answers the user action; the answer succeeds, the request reaches the controller and the action ends.
    /// </summary>
    private void Answer(string id, string method, object parameters, string request)
    {
        // The baseline is taken before the call so that only a request caused by this answer
        // counts.
        int requests = request == null ? 0 : Count(request);
        Assert.True((bool)_ui.Call(method, parameters)["result"]["success"], method);
        if (request != null)
        {
            Programs.WaitFor(() => Count(request) > requests, request);
        }
        // The action must leave pendingActions even when no request is checked.
        _ui.WaitForState(s => !s["pendingActions"].AsArray().Any(a => (string)a["id"] == id), $"the action to end after {method}");
    }

    /// <summary>
    /// Returns null when nothing of that type is pending or when the state has no pendingActions.
    /// </summary>
    private static JsonNode Action(JsonNode state, string type) =>
        state["pendingActions"]?.AsArray().FirstOrDefault(a => (string)a["type"] == type);

    /// <summary>
    /// Splitting on the text gives one more part than there are non-overlapping occurrences; for
    /// example "a x a" split on "a" gives three parts, so the count is two.
    /// </summary>
    private int Count(string text) => _programs.Output.Split(text).Length - 1;

    private void Refuse()
    {
        // The baseline lets several refusals in one test each wait for their own confirmation.
        int refused = Count("The next sign-in of alice is refused.");
        _programs.Type("refuse alice");
        Programs.WaitFor(() => Count("The next sign-in of alice is refused.") > refused, "the refusal");
    }

    private string Totp(string user)
    {
        // Only output written after the command is searched, so an earlier code cannot be taken.
        int start = _programs.Output.Length;
        _programs.Type("totp " + user);
        Programs.WaitFor(() => Regex.IsMatch(_programs.Output[start..], @"^\d{6}\s*$", RegexOptions.Multiline), "the code");
        return Regex.Match(_programs.Output[start..], @"^\d{6}", RegexOptions.Multiline).Value;
    }

    /// <summary>
    /// The browser: opens the newest SAML link, signs in as alice and hands the redirect to the service.
    /// </summary>
    private void Browser(int links)
    {
        Programs.WaitFor(() => _ui.Notifications("samlLink").Count >= links, "the SAML link");
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var page = browser.GetAsync((string)_ui.Notifications("samlLink")[links - 1]["url"] + "?user=alice").Result;
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        Assert.True((bool)_ui.Call("setMimeUrl", new { url = page.Headers.Location.OriginalString, autoLogin = true })["result"]["success"]);
    }
}
