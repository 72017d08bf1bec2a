/*
 * Drives one signed-in client through session control, a client update, settings, information
 * requests and an idle sign-out, all through UI calls and notifications. The checks read the UI
 * state and notifications, the programs' output and service log, and the files the service writes
 * under its data folder. The sign-in and form helpers come from ProfileTests through the static
 * import.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;
using static Shared.Tests.EndToEnd.ProfileTests;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// Session control, client update, settings and information from the UI.
/// </summary>
public class SessionControlTests
{
    [Fact]
    public void ASessionIsSuspendedResumedSignedOutAndQuit()
    {
        using var programs = new Programs();
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        ProfileTests.SignIn(ui, programs, rememberMe: true);
        // rememberMe stores exactly one credential in secure storage.
        Assert.Single(StoredCredentials(programs));
        ui.Call("respondMotd", new { id = "message-of-the-day" });
        // A UI that connects once the session is there hears of its web status too.
        using var later = new Ui(programs.UiPort);
        later.Call("getEntitlements");

        ui.Call("suspend");
        ui.WaitForState(s => (bool)s["suspended"], "the suspended state");
        Programs.WaitFor(() => later.Notifications("webStatus").Any(n => (bool)n["sessionDetails"]["suspended"]), "the later UI's web status");
        Programs.WaitFor(() => programs.Output.Contains("office: closed") && programs.Output.Contains("lab: closed"), "the sites to close");
        ui.Notify("resume");
        // At least two session lines per site, since the first session's lines are still in the
        // output.
        Programs.WaitFor(() => Count(programs.Output, "office: session of alice") >= 2 && Count(programs.Output, "lab: session of alice") >= 2,
            "the sites to open again");
        ui.WaitForState(s => !(bool)s["suspended"] && (string)s["connectionStatus"] == "Connected" && s["appShortcuts"].AsArray().Count > 0,
            "the resumed session with its app shortcuts");

        ui.Notify("logout");
        var form = LoginForm(ui.WaitForState(s => (string)s["connectionStatus"] == "Idle" && LoginForm(s) != null && s["appShortcuts"].AsArray().Count == 0,
            "the sign-in form without the session's shortcuts"));
        // A user sign-out drops the remembered credentials, so the form no longer offers them and
        // the store is empty.
        Assert.False((bool)form["useStoredCredentials"]);
        Assert.Empty(StoredCredentials(programs));

        // The confirmed message of the day is not asked again.
        ui.Call("loginCredentials", new { username = "alice", password = "alice" });
        var state = ui.WaitForState(s => (string)s["connectionStatus"] == "Connected", "the second session");
        Assert.DoesNotContain(state["pendingActions"].AsArray(), a => (string)a["type"] == "messageOfTheDay");

        ui.Notify("quit");
        // Quitting must end the service process within 15 seconds.
        Assert.True(programs.Service.WaitForExit(15000));
    }

    [Fact]
    public void AClientUpdateOfferedByTheControllerIsFetchedOnRequest()
    {
        // A one-shot HTTP server on a free loopback port. It reads one request and answers with
        // the seven-byte body "package", so Content-Length is 7.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/client-2.0.deb";
        _ = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\npackage"u8.ToArray());
        });
        using var programs = new Programs(data => data["clientUpdateUrl"] = url);
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        ProfileTests.SignIn(ui, programs);
        ui.WaitForState(s => (bool)s["hasPendingVersionUpdate"] && (string)s["appSettings"]["updateClientData"]["updateLink"] == url, "the offered update");

        Assert.True((bool)ui.Call("respondClientUpdate")["result"]["success"]);
        ui.WaitForState(s => (bool)s["appSettings"]["updateClientData"]["isClientUpdating"], "the update to start");
        // The download is saved under data/updates with the file name taken from the URL.
        Assert.Equal("package", File.ReadAllText(Path.Combine(programs.Folder, "data", "updates", "client-2.0.deb")));
    }

    [Fact]
    public void SettingsPersistAndTheSessionsInformationIsGiven()
    {
        using var programs = new Programs();
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        ui.Call("systemInformation", new { locale = "fr-FR", os = "Linux", deviceId = "d1", browser = new { }, host = "portal" });
        ui.Call("setAutoStart", new { autoStart = true });
        ui.Call("setAutoSaml", new { autoSaml = true });
        ui.Call("setPinCaching", new { pinCaching = true });
        ui.Call("setLocale", new { locale = "de-DE" });
        ui.Notify("setNoIntroMessage");
        // noIntroMessage is the last setting sent, so once it shows, the earlier ones should be
        // applied as well.
        var settings = ui.WaitForState(s => (bool)s["appSettings"]["noIntroMessage"], "the settings")["appSettings"];
        Assert.Equal(("de-DE", "portal"), ((string)settings["locale"], (string)settings["browserHost"]));
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(programs.Folder, "data", "settings.json")));
        foreach (var name in new[] { "autoStart", "autoSaml", "pinCaching", "noIntroMessage" })
        {
            // Each flag must be set both in the UI state and in settings.json.
            Assert.True((bool)settings[name] && (bool)stored[name], name);
        }

        ProfileTests.SignIn(ui, programs);
        var entitlements = ui.Call("getEntitlements")["result"]["result"].AsArray();
        // One entry per site, office first, each checked by its first entitlement's name.
        Assert.Equal(["office access", "lab access"], entitlements.Select(site => (string)site["entitlements"][0]["name"]));
        ui.Notify("portalBannerShown");
        ui.WaitForState(s => (bool)s["sessionDetails"]["portalBannerShown"], "the banner to count as shown");

        // saveLogs returns the path of a zip that holds the entitlements and the client log; it is
        // deleted once checked.
        var package = (string)ui.Call("saveLogs")["result"];
        using (var zip = ZipFile.OpenRead(package))
        {
            Assert.Contains("office access", new StreamReader(zip.GetEntry("extra/entitlements.json").Open()).ReadToEnd());
            Assert.Contains("Client service started.", new StreamReader(zip.GetEntry("logs/client.log").Open()).ReadToEnd());
        }
        File.Delete(package);

        // Asked for while connected, the reload waits for the sign-out.
        ui.Notify("reloadWebProfiles");
        ui.Notify("logout");
        // The reload is asked for while connected and takes effect only after the sign-out.
        Programs.WaitFor(() => programs.ReadServiceLog().Contains("Reloading profiles."), "the profiles to reload");
    }

    /// <summary>
    /// Reads the credentials object from the service's secure-storage file.
    /// </summary>
    private static JsonObject StoredCredentials(Programs programs) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(programs.Folder, "data", "secure-storage.json")))["credentials"].AsObject();
}

/// <summary>
/// Apart, as it waits out the controller's shortest inactivity timeout (a minute).
/// </summary>
public class IdleSignOutTests
{
    /// <summary>
    /// With a one-minute inactivity timeout, up to 150 seconds are allowed for the sign-out. Unlike
    /// a user sign-out, it keeps the remembered credentials and gives a reason both on the form and
    /// in the logout notification.
    /// </summary>
    [Fact]
    public void AnIdleSessionIsSignedOutKeepingRememberedCredentials()
    {
        using var programs = new Programs(data =>
        {
            data["inactivityTimeoutMinutes"] = 1;
            data["networkInactivityTimeoutEnabled"] = true;
        });
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        ProfileTests.SignIn(ui, programs, rememberMe: true);

        var form = LoginForm(ui.WaitForState(s => (string)s["connectionStatus"] == "Idle" && LoginForm(s) != null, "the idle sign-out", 150));
        Assert.Equal("You have been signed out after a period of inactivity.", (string)form["logoutErrorMessage"]["message"]);
        Assert.Equal("You have been signed out after a period of inactivity.", (string)Assert.Single(ui.Notifications("logout"))["errorMessage"]);
        Assert.True((bool)form["useStoredCredentials"]);
    }
}
