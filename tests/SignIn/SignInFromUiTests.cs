/*
 * Tests sign-in end to end by driving the running service through its UI channel. Each test starts
 * the programs, points the service at a profile URL of one identity kind, calls UI methods and
 * waits on the state the service pushes back. Steps holds the shared moves: starting, restarting
 * on the same data folder, finding a pending action by type, and waiting for a form, a connection
 * or a successful answer. Some tests also type commands into the programs' console and watch its
 * output, or add certificates to the service's user store before signing in.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Tokens;
using Shared.Tests.EndToEnd;
using Xunit;

namespace Shared.Tests.SignIn;

/// <summary>
/// The UI's steps shared by the sign-in tests: the service from the start with a profile of one
/// identity kind, its login forms, and a restart on the same data folder.
/// </summary>
internal static class Steps
{
    public static Ui Start(this Programs programs, string identityKind)
    {
        programs.StartService();
        var ui = new Ui(programs.UiPort);
        // The UI is announced ready first. The profile URL is then handed over as a MIME URL, with
        // autoLogin on both times.
        ui.Call("ready", new { autoLogin = true });
        ui.Call("setMimeUrl", new { url = programs.ProfileUrl(identityKind), autoLogin = true });
        return ui;
    }

    public static Ui Restart(this Programs programs, Ui ui, bool autoLogin)
    {
        // Asks the service to quit and waits up to 15 seconds for its process to end. The restart
        // then reuses the same data folder, so stored settings, profiles and credentials carry
        // over.
        ui.Notify("quit");
        Assert.True(programs.Service.WaitForExit(15000));
        ui.Dispose();
        programs.StartService();
        ui = new Ui(programs.UiPort);
        // Unlike Start, no profile URL is sent, so the profile comes only from the stored data.
        ui.Call("ready", new { autoLogin });
        return ui;
    }

    /// <summary>
    /// Gives null when the state has no pendingActions array or no action of that type.
    /// </summary>
    public static JsonNode Form(JsonNode state, string type) =>
        state["pendingActions"]?.AsArray().FirstOrDefault(a => (string)a["type"] == type);

    /// <summary>
    /// Waits for the form of that type, not busy, passing the check.
    /// </summary>
    public static JsonNode WaitForForm(this Ui ui, string type, Func<JsonNode, bool> check = null, string what = "the sign-in form") =>
        Form(ui.WaitForState(s => Form(s, type) is { } f && !(bool)f["authenticating"] && (check?.Invoke(f) ?? true), what, 60), type);

    public static JsonNode WaitForConnected(this Ui ui) =>
        ui.WaitForState(s => (string)s["connectionStatus"] == "Connected", "the session to connect", 90)["sessionDetails"];

    /// <summary>
    /// On failure the whole answer becomes the assertion message, so the service's reason shows up
    /// in the test result.
    /// </summary>
    public static void Ok(this JsonNode answer) => Assert.True((bool)answer["result"]["success"], answer.ToJsonString());

    /// <summary>
    /// Gives null when the form carries no errorMessage.
    /// </summary>
    public static string Error(JsonNode form) => (string)form["errorMessage"]?["message"];
}

public class SamlSignInTests
{
    [Fact]
    public void TheProviderPageGivesTheCallbackThatConnectsAndSwitchUserSignsInAnother()
    {
        using var programs = new Programs();
        using var ui = programs.Start("Saml");
        ui.WaitForForm("ExternalLoginAction");
        ui.Call("loginSaml").Ok();
        // SamlLink counts samlLink notifications from one. This waits for the first and returns
        // its url.
        var link = SamlLink(ui, 1);
        // A retry while the browser step runs opens the provider again.
        ui.Call("loginSaml").Ok();
        // A second loginSaml during the browser step sends a second notification with the same
        // link.
        Assert.Equal(link, SamlLink(ui, 2));
        // The provider page's redirect target is fed back as a MIME URL, the way the callback
        // reaches the client.
        ui.Call("setMimeUrl", new { url = Callback(link, "alice"), autoLogin = true }).Ok();
        Assert.Equal("alice", (string)ui.WaitForConnected()["username"]);

        ui.Notify("logout");
        ui.WaitForForm("ExternalLoginAction");
        // Switching user after the logout starts a new browser step, whose link is the third
        // samlLink notification on this Ui.
        ui.Call("switchUserExternal").Ok();
        ui.Call("setMimeUrl", new { url = Callback(SamlLink(ui, 3), "erin"), autoLogin = true }).Ok();
        Assert.Equal("erin", (string)ui.WaitForConnected()["username"]);
    }

    [Fact]
    public void CancelEndsTheBrowserStepABadCallbackShowsTheErrorAndAutoSamlStartsOnReady()
    {
        using var programs = new Programs();
        // Not a using declaration, because Restart replaces ui. The last instance is disposed at
        // the end of the test.
        var ui = programs.Start("Saml");
        ui.WaitForForm("ExternalLoginAction");
        ui.Call("loginSaml").Ok();
        var link = SamlLink(ui, 1);
        ui.Call("cancelLogin").Ok();
        // Cancelling clears loginInProgress on the same form instead of removing it.
        ui.WaitForForm("ExternalLoginAction", f => !(bool)f["loginInProgress"], "the browser step to end");
        // The callback that comes after the cancel finds no sign-in waiting for it.
        ui.Call("setMimeUrl", new { url = Callback(link, "alice"), autoLogin = true }).Ok();

        ui.Call("loginSaml").Ok();
        SamlLink(ui, 2);
        // The token here did not come from the provider page, so the callback is refused with the
        // error checked below.
        ui.Call("setMimeUrl", new { url = "evsatix://saml?token=forged&username=alice", autoLogin = true }).Ok();
        var form = ui.WaitForForm("ExternalLoginAction", f => f["errorMessage"] != null, "the SAML error");
        Assert.Equal("Sign-in with the identity provider failed.", Steps.Error(form));
        // The refused callback leaves the session Idle, so no connection was started.
        Assert.Equal("Idle", (string)ui.State["connectionStatus"]);

        ui.Call("setAutoSaml", new { autoSaml = true }).Ok();
        // The new Ui has no notifications, so counting starts again at one. A samlLink arriving
        // without a loginSaml call shows that auto SAML started the browser step when the UI said
        // ready.
        ui = programs.Restart(ui, autoLogin: true);
        SamlLink(ui, 1);
        ui.Dispose();
    }

    private static string SamlLink(Ui ui, int count)
    {
        // Waits until at least count links have arrived, then returns the count-th. Notifications
        // are in arrival order.
        Programs.WaitFor(() => ui.Notifications("samlLink").Count >= count, "the SAML link");
        return (string)ui.Notifications("samlLink")[count - 1]["url"];
    }

    /// <summary>
    /// The browser on the identity provider's page: the user signs in and is sent to the callback URL.
    /// </summary>
    private static string Callback(string link, string user)
    {
        // Redirects are not followed, so the callback URL can be read from the Location header.
        // Any server certificate is accepted.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // The provider page is passed the user through the user query parameter.
        using var response = http.GetAsync(link + "?user=" + user).Result;
        return response.Headers.Location!.OriginalString;
    }
}

/// <summary>
/// The certificates are put in the service's user store (a device key: its certificate there, its
/// key on the key device stand-in).
/// </summary>
public class CertificateSignInTests
{
    [Fact]
    public void AStoreCertificateSignsIn()
    {
        using var programs = new Programs();
        // The certificate is added before Start, so the store already holds it when the form first
        // lists certificates.
        var id = Add(programs, "alice", devicePin: null);
        using var ui = programs.Start("Certificate");
        var form = ui.WaitForForm("CertificateLoginAction");
        // id is the lowercase hex SHA-256 of the certificate's raw data, as Add computes it.
        Assert.Contains(form["certificates"].AsArray(), c => (string)c["id"] == id && (string)c["subject"] == "CN=alice");

        ui.Call("loginCertificate", new { thumbprint = id }).Ok();
        Assert.Equal("alice", (string)ui.WaitForConnected()["username"]);
    }

    [Fact]
    public void ADeviceKeyAsksForItsPinAndPinCachingFollowsTheSetting()
    {
        using var programs = new Programs();
        using var ui = programs.Start("Certificate");
        ui.WaitForForm("CertificateLoginAction");
        // Added after the form is shown, so the list must be reloaded before the certificate can
        // be picked.
        var id = Add(programs, "erin", devicePin: "4321");
        ui.Call("loginCertificateRefresh").Ok();
        ui.WaitForForm("CertificateLoginAction", f => f["certificates"].AsArray().Any(c => (string)c["id"] == id), "the reloaded list");
        // Caching is turned off first, so the sign-in below must ask for the PIN.
        ui.Call("setPinCaching", new { pinCaching = false }).Ok();

        ui.Call("loginCertificate", new { thumbprint = id }).Ok();
        ui.WaitForForm("CertificateLoginAction", f => (bool)f["showPinUi"], "the PIN prompt");
        // Cancelling closes the prompt without an error, and a new loginCertificate opens it
        // again.
        ui.Call("loginCertificatePinCancel").Ok();
        ui.WaitForForm("CertificateLoginAction", f => !(bool)f["showPinUi"], "the PIN prompt to close");
        ui.Call("loginCertificate", new { thumbprint = id }).Ok();
        ui.WaitForForm("CertificateLoginAction", f => (bool)f["showPinUi"], "the PIN prompt");
        ui.Call("loginCertificatePin", new { pin = "0000" }).Ok();
        var form = ui.WaitForForm("CertificateLoginAction", f => f["errorMessage"] != null, "the wrong PIN's error");
        Assert.Equal("The PIN is not correct.", Steps.Error(form));
        // After a wrong PIN the prompt stays open with the error, so the user can try again.
        Assert.True((bool)form["showPinUi"]);

        // Turned on while the form is shown, pin caching keeps the PIN for a new sign-in in the background.
        ui.Call("setPinCaching", new { pinCaching = true }).Ok();
        ui.Call("loginCertificatePin", new { pin = "4321" }).Ok();
        Assert.Equal("erin", (string)ui.WaitForConnected()["username"]);
        // Waits for the gateway side to report the session, so the revocation below acts on a
        // signed-in user.
        Programs.WaitFor(() => programs.Output.Contains("office: session of erin"), "the gateway to log in");
        // Typed into the programs' console. With the PIN cached, new tokens are signed without
        // asking the user.
        programs.Type("token-revocation");
        Programs.WaitFor(() => programs.Output.Contains("office: tokens updated"), "the tokens signed for anew");

        // Turned off, the PIN is dropped: the next sign-in needs the user.
        ui.Call("setPinCaching", new { pinCaching = false }).Ok();
        // The same command after caching is turned off leads to a renewCertificate action waiting
        // for the user.
        programs.Type("token-revocation");
        ui.WaitForState(s => Steps.Form(s, "renewCertificate") != null, "the renewal to ask the user");
    }

    private static string Add(Programs programs, string user, string devicePin)
    {
        // A fresh 2048-bit RSA key with a self-signed certificate, valid from a day before now to
        // a day after.
        using var rsa = RSA.Create(2048);
        using var made = new CertificateRequest("CN=" + user, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The same id the form reports and loginCertificate takes as its thumbprint.
        var id = Convert.ToHexStringLower(SHA256.HashData(made.RawData));
        if (devicePin != null)
        {
            var keyDevice = Directory.CreateDirectory(Path.Combine(programs.Folder, "home", ".local", "share", "key-device"));
            // With a PIN, the key and certificate go into a PFX protected by that PIN. It is
            // stored in a key-device folder under the programs' home folder and named after the
            // id.
            File.WriteAllBytes(Path.Combine(keyDevice.FullName, id + ".p12"), made.Export(X509ContentType.Pfx, devicePin));
        }
        // Without a PIN, the store gets the certificate with its exportable private key. With a
        // PIN, it gets only the public certificate, so signing needs the PFX and its PIN.
        using var certificate = devicePin == null ? X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable)
            : X509CertificateLoader.LoadCertificate(made.RawData);
        programs.AddUserCertificate(certificate);
        return id;
    }
}

/// <summary>
/// Users the controller marks for an on-boarding OTP get its prompt after the password.
/// </summary>
public class OtpSignInTests
{
    [Fact]
    public void TheSecretSeedIsShownAWrongCodeIsRefusedAndTheRightOneSignsIn()
    {
        using var programs = new Programs();
        using var ui = SignInUntilOtp(programs, "bob");
        var form = ui.WaitForForm("OtpLoginAction");
        // The secret seed is offered as an otpauth TOTP URL for an authenticator.
        Assert.StartsWith("otpauth://totp/", (string)form["seed"]["otpAuthUrl"]);

        ui.Call("loginMfaCode", new { pin = "000000" }).Ok();
        form = ui.WaitForForm("OtpLoginAction", f => f["errorMessage"] != null, "the OTP error");
        Assert.Equal("The one-time password is not valid.", Steps.Error(form));
        // Only output printed after the command is searched. The first line of exactly six digits
        // is the code for bob.
        var printed = programs.Output.Length;
        programs.Type("totp bob");
        Match code = null;
        Programs.WaitFor(() => (code = Regex.Match(programs.Output[printed..], @"^\d{6}$", RegexOptions.Multiline)).Success, "the TOTP code");
        ui.Call("loginMfaCode", new { pin = code.Value }).Ok();
        Assert.Equal("bob", (string)ui.WaitForConnected()["username"]);
    }

    [Fact]
    public void AWrongRadiusAnswerGetsANewChallengeAndCancelGoesBackToThePassword()
    {
        using var programs = new Programs();
        using var ui = SignInUntilOtp(programs, "carol");
        var state = (string)ui.WaitForForm("OtpLoginAction")["seed"]["state"];
        ui.Call("loginMfaCode", new { pin = "999999" }).Ok();
        var form = ui.WaitForForm("OtpLoginAction", f => f["errorMessage"] != null, "the RADIUS error");
        // A wrong answer brings a new RADIUS challenge, whose state differs from the first.
        Assert.NotEqual(state, (string)form["seed"]["state"]);

        ui.Call("cancelLogin").Ok();
        ui.WaitForForm("CredentialsLoginAction");
        ui.Call("loginCredentials", new { username = "carol", password = "carol" }).Ok();
        // After the cancel, signing in again with the password brings a fresh challenge with the
        // controller's message.
        Assert.Equal("Enter the code sent to you (123456).", (string)ui.WaitForForm("OtpLoginAction")["seed"]["message"]);
        ui.Call("loginMfaCode", new { pin = "123456" }).Ok();
        Assert.Equal("carol", (string)ui.WaitForConnected()["username"]);
    }

    [Fact]
    public void APushSignsIn()
    {
        // Changes the second user's on-boarding OTP kind in the collective data to Push.
        using var programs = new Programs(data => data["users"][1]["onBoardingOtp"] = "Push");
        using var ui = SignInUntilOtp(programs, "bob");
        Assert.Equal("push", (string)ui.WaitForForm("OtpLoginAction")["seed"]["type"]);
        ui.Call("loginMfaPush").Ok();
        Assert.Equal("bob", (string)ui.WaitForConnected()["username"]);
    }

    [Fact]
    public void ASecurityKeyAsksForItsPinAndRefusesAWrongOne()
    {
        // The same second user, set to a security key instead of Push.
        using var programs = new Programs(data => data["users"][1]["onBoardingOtp"] = "Fido2");
        using var ui = SignInUntilOtp(programs, "bob");
        ui.WaitForForm("OtpLoginAction");
        ui.Call("loginMfaFido2").Ok();
        ui.WaitForForm("OtpLoginAction", f => (bool)f["fido2PinRequired"], "the PIN prompt");
        ui.Call("loginMfaFido2Pin", new { pin = "0000" }).Ok();
        var form = ui.WaitForForm("OtpLoginAction", f => f["errorMessage"] != null, "the wrong PIN's error");
        Assert.Equal("The PIN is not correct.", Steps.Error(form));
        ui.Call("loginMfaFido2Pin", new { pin = "1234" }).Ok();
        Assert.Equal("bob", (string)ui.WaitForConnected()["username"]);
    }

    /// <summary>
    /// Returns as soon as the password is accepted. Callers then wait for the OTP form themselves.
    /// </summary>
    private static Ui SignInUntilOtp(Programs programs, string user)
    {
        var ui = programs.Start("Credentials");
        ui.WaitForForm("CredentialsLoginAction");
        ui.Call("loginCredentials", new { username = user, password = user }).Ok();
        return ui;
    }
}

public class CredentialsSignInTests
{
    [Fact]
    public void RememberedCredentialsServeTheNextStartAndSignInOnReady()
    {
        using var programs = new Programs();
        // Not a using declaration, because each Restart replaces ui.
        var ui = programs.Start("Credentials");
        ui.WaitForForm("CredentialsLoginAction");
        ui.Call("loginCredentials", new { username = "erin", password = "erin", rememberMe = true }).Ok();
        ui.WaitForConnected();
        // Read from the state at the moment Connected was seen. The warning is a pending action of
        // its own.
        var warning = Steps.Form(ui.State, "passwordExpiration");
        Assert.Equal("Your password expires soon.", (string)warning["message"]);

        ui = programs.Restart(ui, autoLogin: false);
        // After a restart without auto sign-in, the form offers the remembered user instead of
        // signing in.
        var form = ui.WaitForForm("CredentialsLoginAction", f => (bool)f["useStoredCredentials"], "the stored credentials");
        Assert.Equal("erin", (string)form["username"]);
        // The password is empty because useStoredCredentials takes it from storage.
        ui.Call("loginCredentials", new { username = "erin", password = "", rememberMe = true, useStoredCredentials = true }).Ok();
        ui.WaitForConnected();

        ui = programs.Restart(ui, autoLogin: true);
        // With autoLogin on, the remembered credentials connect without any UI call.
        Assert.Equal("erin", (string)ui.WaitForConnected()["username"]);
        ui.Dispose();
    }

    [Fact]
    public void ALoginErrorIsRemovedAndAnAutoSignInThatCannotReachTheControllerIsCancelled()
    {
        using var programs = new Programs();
        var ui = programs.Start("Credentials");
        ui.WaitForForm("CredentialsLoginAction");
        ui.Call("loginCredentials", new { username = "alice", password = "wrong", rememberMe = true }).Ok();
        // Even with rememberMe set, a wrong password only produces the form's error.
        ui.WaitForForm("CredentialsLoginAction", f => f["errorMessage"] != null, "the wrong password's error");
        ui.Call("removeLoginError").Ok();
        ui.WaitForForm("CredentialsLoginAction", f => f["errorMessage"] == null, "the error to go");
        ui.Call("loginCredentials", new { username = "alice", password = "alice", rememberMe = true }).Ok();
        // Waits only for the form to go and the status to leave Idle, not for Connected.
        ui.WaitForState(s => Steps.Form(s, "CredentialsLoginAction") == null && (string)s["connectionStatus"] != "Idle", "the sign-in");

        programs.Type("quit");
        // The controller stops on the typed quit. Waiting until its port refuses connections makes
        // sure the auto sign-in after the restart cannot reach it.
        Programs.WaitFor(() => !Listens(programs.ControllerPort), "the controller to stop");
        ui = programs.Restart(ui, autoLogin: true);
        // The failed auto sign-in keeps the form in its auto-login state with an error, waiting up
        // to 60 seconds.
        ui.WaitForState(s => Steps.Form(s, "CredentialsLoginAction") is { } f && (bool)f["autoLoginOngoing"] && f["errorMessage"] != null,
            "the failed auto sign-in", 60);
        ui.Call("cancelAutoLogin").Ok();
        ui.WaitForForm("CredentialsLoginAction", f => !(bool)f["autoLoginOngoing"], "the form without auto sign-in");
        ui.Dispose();
    }

    private static bool Listens(int port)
    {
        // A connection that succeeds means something listens on the loopback port. A
        // SocketException, such as a refused connection, means nothing does.
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
