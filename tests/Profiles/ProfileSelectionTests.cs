/*
 * Checks how SessionCollectionLogic picks a profile within a weighted group by running each
 * candidate's controller check, with FakeSession standing in for each session. Group builds
 * sessions from compact specs and puts both their profiles and their logics into one
 * SessionCollection. SelectAsync queues a selection by name and runs one process pass. The tests
 * then read the current session, which sessions were asked, and the names raised through
 * OnProfileSelected.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Client.Logic.Client;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Tests.EndToEnd;
using Xunit;

namespace Shared.Tests.Profiles;

/// <summary>
/// A session of one profile of the group "g"; only its controller check stands in for a controller.
/// Written as name, weight and how its controller answers: + reachable, - unreachable, ? unknown
/// (DNS does not answer), ! found unavailable a minute ago, ~ no answer until the check is aborted.
/// </summary>
public sealed class FakeSession : ISessionLogic
{
    public FakeSession(string spec)
    {
        Profile = new Profile(spec[..1], new ControllerUrl(new Uri($"https://{spec[0]}.test")), "ca", new CredentialProvider(Guid.Empty, "idp"))
        {
            ConfiguringCollective = "ca",
            Grouping = new ProfileGrouping { Name = "g", Weight = spec[1] - '0' }
        };
        Answer = spec[2];
        // A spec of '!' starts with a failure one minute old; every other answer starts with none.
        UnavailableAt = Answer == '!' ? DateTimeOffset.UtcNow.AddMinutes(-1) : default;
    }

    public char Answer { get; set; }
    public bool Asked { get; private set; }
    public Profile Profile { get; }
    public DateTimeOffset UnavailableAt { get; set; }

    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        Asked = true;
        // A spec of '~' waits until the token is cancelled, which ends the call with a
        // cancellation exception instead of a result.
        if (Answer == '~') await Task.Delay(Timeout.Infinite, cancellationToken);
        // A spec of '-' records the failure time, so the session counts as recently unavailable
        // afterwards.
        if (Answer == '-') UnavailableAt = DateTimeOffset.UtcNow;
        // '?' gives null, '-' gives false, and any other answer gives true.
        return Answer == '?' ? null : Answer != '-';
    }

    public IActionCenter ActionCenter => null;
    public SessionDetailsHandler SessionDetailsHandler => null;
    public ConnectionStatus ConnectionStatus => ConnectionStatus.Idle;
    public ControllerDefinedClientSettings ClientSettings => null;
    public string HelpUrl => null;
    public bool IsSuspended => false;
    public Task ProcessAsync(Time currentTime) => Task.CompletedTask;
    public Task SuspendAsync(bool suspendVpn = false) => Task.CompletedTask;
    public void Resume() { }
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null) { }
    public Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime) => Task.CompletedTask;
    public void ResetAllSitesDownTimeStamp() { }
    public void PortalBannerShown() { }
    public Task HandleProfileConfigurationChangedAsync(Func<Task> apply) => Task.CompletedTask;
    public Task AbortPendingUserActionsAsync(Type type) => Task.CompletedTask;
    public bool IsLicenseExpiredErrorMessage() => false;
    public void ClearLoginErrorMessage() { }
    public void LogExtraInfo(string systemTempDir) { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public class ProfileSelectionTests
{
    private readonly SessionCollection _collection = new();
    private readonly SessionCollectionLogic _logic;
    private readonly List<string> _selected = new();

    public ProfileSelectionTests()
    {
        _logic = new SessionCollectionLogic(null, _collection, new ClientIdleLogic(new PlatformTools()));
        // Every selection raised is appended to _selected.
        _logic.OnProfileSelected += _selected.Add;
    }

    /// <summary>
    /// Specs are separated by spaces, and their order in the string is their order in the
    /// collection.
    /// </summary>
    private List<FakeSession> Group(string specs)
    {
        var sessions = specs.Split(' ').Select(spec => new FakeSession(spec)).ToList();
        _collection.Profiles = sessions.Select(session => session.Profile).ToList();
        _collection.SessionLogics.AddRange(sessions);
        return sessions;
    }

    /// <summary>
    /// One process pass is enough for a selection to finish, unless a check hangs.
    /// </summary>
    private Task SelectAsync(string name)
    {
        _collection.QueueSessionSelection(_collection.Profiles.Find(profile => profile.Name == name));
        return _logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
    }

    /// <summary>
    /// Null until some session has been selected.
    /// </summary>
    private string Current => _collection.CurrentSessionLogic?.Profile.Name;

    [Theory]
    [InlineData("a1+ f0+", "a", "a")]
    [InlineData("a1- f0+", "f", "af")]
    [InlineData("a1? f0+", "a", "a")]
    [InlineData("a1! f0+", "f", "f")]
    [InlineData("a1! f0-", "a", "f")]
    [InlineData("a3- b1- f0+", "f", "abf")]
    public async Task AGroupTakesTheFirstAnsweringProfileByWeightTheFallbackLastAndSkipsRecentFailures(
        string group, string chosen, string asked)
    {
        // Row a1- f0+: a is asked and found unreachable, then the fallback f is asked and taken,
        // so asked is af. Row a1! f0-: a's recent failure skips it, f is asked and fails, and a is
        // taken without being asked.
        var sessions = Group(group);

        await SelectAsync(sessions[0].Profile.Name);

        Assert.Equal(chosen, Current);
        Assert.Equal(asked, string.Concat(sessions.Where(session => session.Asked).Select(session => session.Profile.Name)));
        // Exactly one selection event per run, for the chosen profile.
        Assert.Equal(new[] { chosen + ".test-idp" }, _selected);
    }

    [Fact]
    public void ProfilesAreChosenAsOftenAsTheirWeightAndTheFallbackNeverWhileOthersAreThere()
    {
        var sessions = Group("a3+ b1+ f0+").Cast<ISessionLogic>().ToList();
        // A fixed seed keeps the picks repeatable.
        var random = new Random(7);

        var picks = Enumerable.Range(0, 4000).Select(_ => sessions.SelectSessionLogicOnWeight(random).Profile.Name).ToList();

        // a has weight 3 out of 4, so about 3000 of the 4000 picks; the range allows 150 either
        // way.
        Assert.InRange(picks.Count(name => name == "a"), 2850, 3150);
        Assert.DoesNotContain("f", picks);
    }

    [Theory]
    [InlineData(true, "c")]
    [InlineData(false, "a")]
    public async Task AnAbortedSelectionKeepsThePreviousSessionOrElsePicksOneByWeight(bool previous, string kept)
    {
        var sessions = Group("a1~ f0~ c1+");
        // c leaves the group.
        sessions[2].Profile.Grouping = null;
        // With previous set, c is current before the selection that gets aborted.
        if (previous) await SelectAsync("c");

        var selecting = SelectAsync("a");
        // The abort waits until a's check is under way, so the selection is really in progress.
        Programs.WaitFor(() => sessions[0].Asked, "the controller check");
        Assert.True(_logic.ProfileSelectionOngoing);
        _logic.AbortProfileSelection();
        await selecting;

        // With no prior session, a is taken by weight, since it outweighs the fallback f.
        Assert.Equal(kept, Current);
        Assert.False(_logic.ProfileSelectionOngoing);
    }

    [Theory]
    [InlineData('-', true)]
    [InlineData('+', false)]
    public async Task AFailoverCompletesOnlyWhenTheSwitchLandsOnAnotherProfile(char answer, bool completed)
    {
        var sessions = Group("a1+ f0+");
        await SelectAsync("a");
        // The answer changes only for the second selection.
        sessions[0].Answer = answer;

        _logic.MarkFailoverPending();
        await SelectAsync("a");

        // With '-', the second selection lands on f and the failover completes; with '+', it stays
        // on a.
        Assert.Equal(completed, _logic.FailoverJustCompleted);
    }
}
