using System.Text.Json.Nodes;
using Xunit;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// The service from the start: a UI adds a profile, signs in, gets connected, signs out and quits.
/// </summary>
public class ServiceTests
{
    [Fact]
    public void AUiSignsInConnectsSignsOutAndQuits()
    {
        using var programs = new Programs();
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

        ui.Call("loginCredentials", new { username = "alice", password = "alice" });
        state = ui.WaitForState(s => (string)s["connectionStatus"] == "Connected", "the session to connect");
        Assert.Equal(new[] { "connected", "connected" }, state["sessionDetails"]["sites"].AsArray().Select(site => (string)site["status"]));
        Programs.WaitFor(() => programs.Output.Contains("office: session of alice") && programs.Output.Contains("lab: session of alice"),
            "each gateway's control channel to log in");

        ui.Notify("logout");
        ui.WaitForState(s => (string)s["connectionStatus"] == "Idle" && LoginForm(s) != null, "the sign-in form after logout");

        ui.Notify("quit");
        Assert.True(programs.Service.WaitForExit(15000));
    }

    private static JsonNode LoginForm(JsonNode state) =>
        state["pendingActions"]?.AsArray().FirstOrDefault(a => (string)a["type"] == "CredentialsLoginAction");
}
