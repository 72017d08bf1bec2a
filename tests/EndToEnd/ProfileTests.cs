/*
 * Drives profile handling through the UI. Every Programs instance runs its own controller, so
 * signing in against two instances yields two profiles in one UI. Settings and Member build a
 * profileSettings object that is put into a Programs' data, so that its controller configures a
 * profile group. SignIn, LoginForm and Count are internal and static so that SessionControlTests
 * can share them.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// Profiles from the UI: a second controller, switching and removing; profiles and groups that a
/// controller configures.
/// </summary>
public class ProfileTests
{
    [Fact]
    public void ASecondProfileIsSwitchedToAndRemoved()
    {
        using var programs = new Programs();
        using var other = new Programs();
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        // validateUrl and setProvidedUrl both refuse unusable URLs with the same message.
        Assert.Equal("The profile URL is not valid.", Error(ui.Call("validateUrl", new { url = "https://127.0.0.1:1/?idp=local&fingerprint=00" })));
        Assert.Equal("The profile URL is not valid.", Error(ui.Call("setProvidedUrl", new { url = "javascript:alert(1)" })));

        var first = SignIn(ui, programs);
        var second = SignIn(ui, other);
        // Signing in to the second profile closes the first profile's sites.
        Programs.WaitFor(() => programs.Output.Contains("office: closed"), "the first profile's sites to close");

        ui.Call("setProfile", new { profile = first });
        // At least two session lines are needed, because the first session's line is still in the
        // output.
        Programs.WaitFor(() => Count(programs.Output, "office: session of alice") >= 2 && other.Output.Contains("office: closed"),
            "the first profile's sites to open again and the second's to close");
        var state = ui.WaitForState(s => (string)s["connectionStatus"] == "Connected" && (string)s["selectedProfile"] == first, "the first session");
        Assert.Null(LoginForm(state));

        Assert.Equal("The profile was not found.", Error(ui.Call("removeProfile", new { profile = "nope" })));
        ui.Call("removeProfile", new { profile = second });
        ui.WaitForState(s => s["profiles"].AsArray().Select(p => (string)p["id"]).SequenceEqual([first]), "the second profile to go");
    }

    [Fact]
    public void AProfileGroupFromTheControllerFailsOverAndBack()
    {
        using var primary = new Programs();
        using var fallback = new Programs();
        // force true, and weights 100 and 0 give the members the names w100 and w0.
        using var programs = new Programs(data => data["profileSettings"] = Settings(force: true, Member(primary, 100), Member(fallback, 0)));
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        ui.Call("setMimeUrl", new { url = programs.ProfileUrl("Credentials"), autoLogin = true });
        ui.WaitForState(s => LoginForm(s) != null, "the sign-in form");
        ui.Call("loginCredentials", new { username = "alice", password = "alice" });

        // Waits until the group has replaced the single profile, the sign-in form is back and the
        // selection has finished.
        var state = ui.WaitForState(s => s["profiles"].AsArray().Count == 2 && LoginForm(s) != null && !(bool)s["profileSelectionOngoing"],
            "the configured group to replace the profile");
        // The member with the higher weight comes first and is selected.
        Assert.Equal(["w100", "w0"], state["profiles"].AsArray().Select(p => (string)p["name"]));
        Assert.Equal(Id(primary), (string)state["selectedProfile"]);
        Assert.False((bool)state["sessionFallback"]);

        // With the primary controller gone, signing in again must fail over to the fallback.
        primary.Controller.Kill();
        ui.Call("loginCredentials", new { username = "alice", password = "alice" });
        ui.WaitForState(s => (bool)s["collectiveFailoverJustCompleted"] && (bool)s["sessionFallback"], "the failover to the fallback profile");
        ui.Call("respondCancelReconnectFallbackProfile", new { id = "fallback" });
        ui.WaitForState(s => !(bool)s["collectiveFailoverJustCompleted"], "the prompt to be answered");

        // The fallback controller stops answering: the reconnect's selection waits on it until aborted.
        Process.Start("kill", $"-STOP {fallback.Controller.Id}").WaitForExit();
        ui.Call("respondReconnectFallbackProfile", new { id = "fallback" });
        // The second check of w0 is the reconnect's; the first came with the failover.
        Programs.WaitFor(() => Count(programs.ReadServiceLog(), "Checking the controller of profile 'w0'") == 2, "the selection to check the fallback");
        ui.Call("abortProfileSelection");
        ui.WaitForState(s => !(bool)s["profileSelectionOngoing"], "the selection to stop", 10);
        Assert.Contains("Profile selection was aborted by user.", programs.ReadServiceLog());
    }

    [Theory]
    [InlineData("respondProfileConfigurationUpdate")]
    [InlineData("verifyUserApproval")]
    public void AProfileConfigurationIsAppliedOnceTheUserApproves(string answer)
    {
        using var other = new Programs();
        using var programs = new Programs(data => data["profileSettings"] = Settings(force: false, Member(other, 1)));
        programs.StartService();
        using var ui = new Ui(programs.UiPort);
        ui.Call("ready", new { autoLogin = true });
        SignIn(ui, programs);
        var state = ui.WaitForState(s => s["pendingActions"].AsArray().Any(a => (string)a["type"] == "profileConfigurationUpdate"), "the offer");
        Assert.Single(state["profiles"].AsArray());

        // verifyUserApproval takes no parameters, while the other answer names the offer's fixed
        // id.
        Assert.True((bool)ui.Call(answer, answer == "verifyUserApproval" ? null : new { id = "profile-configuration-update" })["result"]["success"]);
        if (answer == "verifyUserApproval")
        {
            // An approval is applied with the next sign-out.
            ui.Notify("logout");
        }
        ui.WaitForState(s => s["profiles"].AsArray().Select(p => (string)p["id"]).SequenceEqual([Id(other)]), "the configured profile");
    }

    /// <summary>
    /// Signs in as alice to the programs' controller and returns its profile id. It waits until
    /// that profile is selected, Connected, and both gateway sites have logged in.
    /// </summary>
    internal static string SignIn(Ui ui, Programs programs, bool rememberMe = false)
    {
        var id = Id(programs);
        ui.Call("setMimeUrl", new { url = programs.ProfileUrl("Credentials"), autoLogin = true });
        ui.WaitForState(s => (string)s["selectedProfile"] == id && LoginForm(s) != null, "the sign-in form of " + id);
        ui.Call("loginCredentials", new { username = "alice", password = "alice", rememberMe });
        ui.WaitForState(s => (string)s["selectedProfile"] == id && (string)s["connectionStatus"] == "Connected", "the session of " + id);
        Programs.WaitFor(() => programs.Output.Contains("office: session of alice") && programs.Output.Contains("lab: session of alice"),
            "each gateway's control channel to log in");
        return id;
    }

    internal static JsonNode LoginForm(JsonNode state) =>
        state["pendingActions"]?.AsArray().FirstOrDefault(a => (string)a["type"] == "CredentialsLoginAction");

    internal static int Count(string text, string part) => text.Split(part).Length - 1;

    private static string Error(JsonNode answer) => (string)answer["result"]["errorMessage"];

    /// <summary>
    /// Profile ids are the controller's loopback address and port followed by -local.
    /// </summary>
    private static string Id(Programs programs) => $"127.0.0.1:{programs.ControllerPort}-local";

    private static JsonNode Settings(bool force, params JsonNode[] profiles) =>
        new JsonObject { ["controlledByAdmin"] = true, ["force"] = force, ["profiles"] = new JsonArray(profiles) };

    private static JsonNode Member(Programs programs, int weight) => new JsonObject
    {
        ["name"] = "w" + weight, ["url"] = $"https://127.0.0.1:{programs.ControllerPort}", ["identityProviderName"] = "local",
        ["caFingerprint"] = programs.ProfileUrl("Credentials").Split("fingerprint=")[1].Split('&')[0], ["group"] = "g", ["weight"] = weight
    };
}
