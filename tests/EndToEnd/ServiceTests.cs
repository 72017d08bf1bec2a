using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// The service from the start: a UI adds a profile, signs in, gets connected (sending its device claims), follows the
/// controller to its next CA, signs out and quits.
/// </summary>
public class ServiceTests
{
    [Fact]
    public void AUiSignsInConnectsSignsOutAndQuits()
    {
        using var programs = new Programs(data => data["nextCa"] = true);
        programs.StartService();
        using var ui = new Ui(programs.UiPort);

        ui.Call("ready", new { autoLogin = true });
        Assert.Equal("Idle", (string)ui.WaitForState(_ => true, "the state after ready")["connectionStatus"]);

        var added = ui.Call("setMimeUrl", new { url = programs.ProfileUrl("Credentials"), autoLogin = true });
        Assert.True((bool)added["result"]["success"]);
        var state = ui.WaitForState(s => LoginForm(s) != null, "the sign-in form");
        Assert.Equal("127.0.0.1:" + programs.ControllerPort + "-local", (string)state["selectedProfile"]);

        ui.Call("loginCredentials", new { username = "alice", password = "wrong" });
        state = ui.WaitForState(s => LoginForm(s)?["errorMessage"] != null, "the wrong password's error");
        Assert.Equal("Invalid username or password.", (string)LoginForm(state)["errorMessage"]["message"]);

        // A user without sites gets as far as sending the device claims; after the system changes, the next sign-in
        // sends the changed claims.
        ui.Call("loginCredentials", new { username = "dave", password = "dave" });
        ui.WaitForState(s => (string)LoginForm(s)?["errorMessage"]?["message"] == DisplayMessages.NoEntitlementToken, "the error of a user without sites");
        ui.Call("systemInformation", new { locale = "en-US", os = "Web", deviceId = "d1", browser = new { }, host = "portal" });

        ui.Call("loginCredentials", new { username = "alice", password = "alice" });
        state = ui.WaitForState(s => (string)s["connectionStatus"] == "Connected", "the session to connect");
        Assert.Equal(new[] { "connected", "connected" }, state["sessionDetails"]["sites"].AsArray().Select(site => (string)site["status"]));
        Programs.WaitFor(() => programs.Output.Contains("office: session of alice") && programs.Output.Contains("lab: session of alice"),
            "each gateway's control channel to log in");
        // The device claims that collective.json asks for reach the controller's authorization and each gateway's login.
        var claims = $"device claims {{\"hostname\":\"{Environment.MachineName}\",\"os\":\"";
        Assert.Contains("[controller] /authorization/: " + claims + "Web\"}", programs.Output);
        Assert.Equal(2, Regex.Matches(programs.Output, @"(office|lab): session of alice \(.*, " + Regex.Escape(claims)).Count);

        // Once the controller's certificate comes from its next CA, the client's next request moves it there, profile included.
        Programs.WaitFor(() => programs.ReadServiceLog().Contains("Received a next CA certificate. Storing it."), "the next CA to be stored");
        programs.Type("next-ca");
        programs.Type("gw3 token-renewal-notification");
        Programs.WaitFor(() => programs.ReadServiceLog().Contains("Next CA certificate is in use. Migrating storage."), "the move to the next CA");
        var next = programs.Output.Split("Next CA fingerprint: ")[1].Split('\n')[0].Trim();
        Programs.WaitFor(() => File.ReadAllText(Path.Combine(programs.Folder, "data", "profiles.json")).Contains(next), "the profile's next CA fingerprint");
        Assert.Equal("Connected", (string)ui.State["connectionStatus"]);

        ui.Notify("logout");
        ui.WaitForState(s => (string)s["connectionStatus"] == "Idle" && LoginForm(s) != null, "the sign-in form after logout");

        ui.Notify("quit");
        Assert.True(programs.Service.WaitForExit(15000));
    }

    private static JsonNode LoginForm(JsonNode state) =>
        state["pendingActions"]?.AsArray().FirstOrDefault(a => (string)a["type"] == "CredentialsLoginAction");
}
