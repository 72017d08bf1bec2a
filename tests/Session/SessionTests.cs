/*
 * Runs the client service inside the test process and ticks it by hand, on a clock that the test
 * can push forward, to check how the session's connection status changes over time.
 * InProcessClient creates the programs and a data folder, and can write a settings file before the
 * service starts. It then records each change of status that the status provider announces. Tests
 * sign in through the credentials contract logic, then raise ClockOffset and call TickAsync, so
 * the service's time-based logic sees the shifted time without any real wait.
 */
using System.Text.Json.Nodes;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Service;
using Shared.Tests.EndToEnd;
using Xunit;

namespace Shared.Tests.Session;

/// <summary>
/// The client joined as the service joins it, in this process, against the controller and driver
/// stand-ins; the tick's clock can be moved ahead and the user's idle time is set by the test.
/// </summary>
public sealed class InProcessClient : IPlatformTools, IDisposable
{
    public readonly Programs Programs;
    /// <summary>
    /// Holds only changes of status, because a repeated announcement of the last status adds
    /// nothing. The list therefore reads as the sequence of transitions.
    /// </summary>
    public readonly List<ConnectionStatus> Statuses = new();
    private readonly ClientService _service;
    /// <summary>
    /// Seconds added to the real elapsed time by Now. Raising it makes the next tick see that much
    /// more time passed.
    /// </summary>
    public double ClockOffset;

    public InProcessClient(Action<JsonNode> changeCollectiveData = null, string settings = null)
    {
        Programs = new Programs(changeCollectiveData);
        var data = Path.Combine(Programs.Folder, "data");
        Directory.CreateDirectory(data);
        // The file is written before ClientService is constructed, so the service finds these
        // settings when it starts.
        if (settings != null) File.WriteAllText(Path.Combine(data, SettingsManager.FileName), settings);
        _service = new ClientService(data, new TcpTextCommunicationFactory("127.0.0.1", Programs.DriverPort), this);
        Status.OnSendCurrentState += () =>
        {
            // Each status is compared with the last entry only. Idle, Idle becomes one entry,
            // while Idle, Connecting, Idle stays three.
            lock (Statuses) if (Statuses.Count == 0 || Statuses[^1] != Status.ConnectionStatus) Statuses.Add(Status.ConnectionStatus);
        };
    }

    public bool Pause { get; set; }
    /// <summary>
    /// The service is told to run whenever Pause is false.
    /// </summary>
    public bool ShouldIBeRunning => !Pause;
    public int UserIdleSeconds { get; set; }
    public void ClearCookies() { }

    public StatusProvider Status => _service.StatusProvider;
    public SecureStorage SecureStorage => _service.SecureStorage;
    public ISessionLogic Session => _service.Sessions.CurrentSessionLogic;

    public CredentialsLoginAction LoginForm =>
        Status.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault();

    /// <summary>
    /// The time handed to the service on each tick. For example, 100 seconds since start with
    /// ClockOffset 25 gives 125.
    /// </summary>
    public double Now => Time.GetTimeInSecondsSinceStart().Seconds + ClockOffset;

    public async Task TickAsync()
    {
        await _service.ProcessAsync(new Time(Now));
    }

    public async Task UntilAsync(Func<bool> done, string what)
    {
        // The condition is checked before each tick, so a condition already met costs no tick. The
        // loop waits 50 ms between ticks and measures the 60-second deadline in wall-clock time,
        // not on the shifted clock.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !done(); await Task.Delay(50))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited for " + what);
            await TickAsync();
        }
    }

    /// <summary>
    /// Adds the profile from the stand-in's URL and signs in as the UI's loginCredentials does.
    /// </summary>
    public async Task SignInAsync(string user, bool rememberMe = false)
    {
        await TickAsync();
        // The task is not awaited, so the loop below keeps ticking the service while the profile
        // is added. The form counts as ready only once that task has finished and the form is no
        // longer authenticating.
        var adding = _service.SetupLogic.CreateNewProfileAsync(Programs.ProfileUrl("Credentials"));
        await UntilAsync(() => adding.IsCompleted && LoginForm is { Authenticating: false }, "the sign-in form");
        await new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = user, Password = user, RememberMe = rememberMe },
            _service.AppSettings.CryptoKey).ExecuteAsync(Status);
        // Waits only for Connecting. Reaching Connected is left to each test.
        await UntilAsync(() => Session.ConnectionStatus == ConnectionStatus.Connecting, "the session to sign in");
    }

    public void Dispose()
    {
        // Blocks until the session collection is disposed, then disposes Programs.
        _service.SessionCollectionLogic.DisposeAsync().AsTask().Wait();
        Programs.Dispose();
    }
}

public class SessionStateTests
{
    /// <summary>
    /// The lab site's only gateway (gw3) is at port 0, so the session shows as connecting until the
    /// connecting timeout (from settings.json) has passed since it began connecting, or since it
    /// was resumed.
    /// </summary>
    [Fact]
    public async Task ASessionShowsConnectedAfterTheConnectingTimeoutAndIdleAgainAfterLogout()
    {
        // Sets the third gateway's port to 0 in the collective data, and sets the connecting
        // status timeout to 20 seconds in settings.json.
        using var client = new InProcessClient(data => data["gateways"][2]["port"] = 0,
            """{"timeouts":{"connectingStatusTimeout":20}}""");
        await client.SignInAsync("alice");
        await client.TickAsync();
        // Suspending, moving the clock 25 seconds past the timeout and then resuming restarts the
        // connecting timer from the resume, so the time since sign-in no longer counts.
        await client.Status.SuspendAsync();
        client.ClockOffset += 25;
        await client.TickAsync();
        client.Status.Resume();

        // The timer restarts at the first tick after Resume, somewhere between before and after.
        // Waiting 19 seconds from before stays under the timeout for any start in that range, and
        // 20 seconds from after reaches it for any start.
        var before = client.Now;
        await client.TickAsync();
        var after = client.Now;
        // Shifts the clock so the next tick sees before plus 19. For example, with before 30 and
        // Now 31, the offset grows by 18 and Now becomes 49, one second short of the timeout.
        client.ClockOffset += before + 19 - client.Now;
        await client.TickAsync();
        Assert.Equal(ConnectionStatus.Connecting, client.Session.ConnectionStatus);

        client.ClockOffset += after + 20 - client.Now;
        await client.TickAsync();
        Assert.Equal(ConnectionStatus.Connected, client.Session.ConnectionStatus);

        client.Status.Logout(false);
        await client.UntilAsync(() => client.LoginForm != null, "the sign-in form after logout");
        // Because Statuses drops repeats, this is the full list of transitions, including the
        // Disconnecting caused by the logout.
        Assert.Equal(new[] { ConnectionStatus.Idle, ConnectionStatus.Connecting, ConnectionStatus.Connected,
            ConnectionStatus.Disconnecting, ConnectionStatus.Idle }, client.Statuses);
    }

    /// <summary>
    /// The controller's inactivity timeout is a minute; the idle logic hands the user's idle
    /// seconds to the session every ten seconds. Remembered credentials stay.
    /// </summary>
    [Fact]
    public async Task AUserIdleLongerThanTheInactivityTimeoutIsSignedOut()
    {
        using var client = new InProcessClient(data => data["inactivityTimeoutMinutes"] = 1);
        await client.SignInAsync("alice", rememberMe: true);
        // At 11 seconds the idle logic's first hand-over carries 60 idle seconds, which is not
        // over the one-minute timeout. The 61 set five seconds later is not handed over before the
        // next ten-second step, so the user is still signed in.
        client.UserIdleSeconds = 60;
        client.ClockOffset += 11;
        await client.TickAsync();
        client.UserIdleSeconds = 61;
        client.ClockOffset += 5;
        await client.TickAsync();
        Assert.True(client.Session.ConnectionStatus.IsLoggedIn());

        var shown = new List<string>();
        // Every message shown while the pending actions change is collected, because the final
        // wait only sees the form's last state.
        client.Status.OnPendingConsumerActionsUpdatedAsync += async () => shown.Add(client.LoginForm?.LogoutErrorMessage?.Message);
        // The clock now stands 22 seconds ahead, past the next ten-second hand-over, which carries
        // 61 idle seconds and triggers the sign-out.
        client.ClockOffset += 6;
        await client.UntilAsync(() => client.LoginForm is { Authenticating: false }, "the sign-in form");
        Assert.Contains("You have been signed out after a period of inactivity.", shown);
        // Signing in with rememberMe kept the credentials in secure storage through the inactivity
        // sign-out.
        Assert.True(client.SecureStorage.TryFetchCredentials(client.Session.Profile.ExtractedId, out var user, out _));
        Assert.Equal("alice", user);
    }
}
