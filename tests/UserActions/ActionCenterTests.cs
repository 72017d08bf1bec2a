/*
 * Checks how the action center keeps the list of pending consumer actions that the user is asked
 * to handle, and counts each time it raises its update event. The tests reach the center in three
 * ways: through remedy messages consumed by the user action life cycle logic, through direct
 * requests and removals, and through a sign-in handler whose input step throws. xUnit builds a new
 * instance for every test, so each test starts with an empty center and a zero count.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Xunit;

namespace Shared.Tests.UserActions;

public class ActionCenterTests
{
    private readonly ActionCenter _center = new();
    /// <summary>
    /// Counts raises of OnPendingConsumerActionsUpdatedAsync. Tests compare it either with a
    /// snapshot taken earlier or with an exact total.
    /// </summary>
    private int _updates;

    public ActionCenterTests()
    {
        _center.OnPendingConsumerActionsUpdatedAsync += async () => _updates++;
    }

    /// <summary>
    /// Joins the ids of the pending actions in list order, so "abc" means a, b and c are pending in
    /// that order. Every pending action is cast to IUserAction, so this works only while all of
    /// them are user actions.
    /// </summary>
    private string Pending => string.Concat(_center.GetPendingConsumerActions().Select(action => ((IUserAction)action).Id));

    /// <summary>
    /// Remedies from the gateways, as the session's user action logic shows them: "a" and "b" are
    /// alternatives of one group, "a" comes twice.
    /// </summary>
    [Fact]
    public async Task ARemedyIsAskedOnceAndAnsweringItEndsItAndTheAlternativesOfItsGroup()
    {
        // Built with no controller and no handler factory, since only display-message remedies are
        // fed to it.
        var logic = new UserActionLifeCycleLogic(new LoginData(), _center, null, null);
        // The fourth entry repeats "a" from group "g". The expected "abc" shows that the repeat
        // adds no second action.
        foreach (var (id, group) in new[] { ("a", "g"), ("b", "g"), ("c", null), ("a", "g") })
        {
            await logic.ConsumeAsync(new RemedyDisplayMessage("Hello", id, group), null);
        }
        // The consumed remedies are checked only after this processing step has run.
        await logic.ProcessAsync();
        Assert.Equal("abc", Pending);

        var c = _center.GetUserActionFromId("c");
        // Active is set first so the assert can show that cancelling clears it, while c still
        // stays pending as "abc".
        c.Active = true;
        await c.CancelAsync();
        Assert.Equal(("abc", false), (Pending, c.Active));

        // Snapshot so the next assert can require exactly one update for the submit.
        var updates = _updates;
        await _center.GetUserActionFromId("a").SubmitAsync();
        // Submitting a removes both a and its group alternative b in a single update, which leaves
        // only c.
        Assert.Equal(("c", updates + 1), (Pending, _updates));
    }

    [Fact]
    public async Task AnActionWithAPendingIdReplacesItAndActionsAreRemovedByTypeOrAllAtLogout()
    {
        var form = new CredentialsLoginAction();
        await _center.RequestNewInputAsync(form);
        // This message gets replaced below by a new action with the same id "a".
        await _center.RequestNewInputAsync(new DisplayMessageAction("a", "old", null));
        // The form is already pending, and the final list shows it is not added a second time.
        await _center.RequestNewInputAsync(form);
        var renewed = new DisplayMessageAction("a", "new", null);
        await _center.RequestNewInputAsync(renewed);
        // The renewed action takes the place of the old one after the form, rather than being
        // appended as a duplicate.
        Assert.Equal(new IAction[] { form, renewed }, _center.GetPendingConsumerActions());

        // Removing by the type LoginAction also removes the CredentialsLoginAction form.
        await _center.RemoveRequestsAsync(typeof(LoginAction));
        Assert.Equal(new IAction[] { renewed }, _center.GetPendingConsumerActions());

        await _center.RemoveRequestAsync(renewed, false);
        // Five updates came from four requests and two removals, so one of those six calls raised
        // no update.
        Assert.Equal(5, _updates);
        await _center.RequestNewInputAsync(form);
        // Cleanup clears everything, including the form requested again just before.
        await _center.CleanUpAsync();
        Assert.Empty(_center.GetPendingConsumerActions());
    }

    [Fact]
    public async Task AFormAskedForAfterAFailedAutoSignInReachesTheUi()
    {
        var handler = new FailingHandler(_center);
        // CanAutoLogin passes, HandleInputAsync throws, and the exception reaches the caller.
        await Assert.ThrowsAsync<IOErrorMessageException>(() => handler.AutoLoginAsync(true));
        var form = (CredentialsLoginAction)Assert.Single(_center.GetPendingConsumerActions());
        // The form is left pending and still marked as authenticating after the failure.
        Assert.True(form.Authenticating);

        // The returned task is discarded. The next assert relies on StartAsync clearing
        // Authenticating before it first yields.
        _ = handler.StartAsync(new ErrorMessage("Unreachable."));
        Assert.False(form.Authenticating);
    }

    /// <summary>
    /// A sign-in step whose input handling fails, as one that cannot reach its controller.
    /// </summary>
    private sealed class FailingHandler(IActionCenter center) : LoginHandler<CredentialsLoginAction>(center)
    {
        /// <summary>
        /// Auto sign-in is tried exactly when the caller allows it.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin;
        /// <summary>
        /// The method is not async, so the exception is thrown at call time rather than returned as
        /// a faulted task.
        /// </summary>
        protected override Task HandleInputAsync(CredentialsLoginAction action) => throw new IOErrorMessageException("Unreachable.");
        protected override Task DefaultActionDataAsync(CredentialsLoginAction action) => Task.CompletedTask;
        protected override Task HandleCancelAsync(CredentialsLoginAction action) => Task.CompletedTask;
        protected override void RemoveErrorMessages(CredentialsLoginAction action) { }
    }
}
