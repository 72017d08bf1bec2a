/*
 * Runs the per-profile sessions held in a SessionCollection. Each ProcessAsync tick first drains
 * queued removals, then additions, then selections. If nothing is current, it picks the highest
 * prioritized profile, then runs the idle logic and the current session. A switch suspends a
 * logged-in current session, then finds or creates the target profile's sessions and lets them
 * choose one. The choice can be aborted through a CancellationTokenSource that exists only during
 * selection. MarkFailoverPending before a switch makes a switch to a different profile set
 * FailoverJustCompleted, which stays set until ClearFailoverJustCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Client;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IAsyncDisposable
{
    private readonly SessionLogicFactory sessionLogicFactory;
    private readonly SessionCollection sessionCollection;
    private readonly IClientIdleLogic idleLogic;
    /// <summary>
    /// Non-null only while a switch is selecting. AbortProfileSelection cancels it, and
    /// ProfileSelectionOngoing reads it.
    /// </summary>
    private CancellationTokenSource _profileSelectionCts;

    public event Action OnSendCurrentState;

    public event FinishProfileSwitchDelegate OnFinishProfileSwitch;
    public event Action<string> OnProfileSelected;
    /// <summary>
    /// Set by MarkFailoverPending and reset at the end of every switch, so it only applies to the
    /// next switch.
    /// </summary>
    private bool _failoverPending;
    /// <summary>
    /// Set only when a pending failover ended on a different, non-null session profile. It stays
    /// true until ClearFailoverJustCompleted.
    /// </summary>
    private bool _failoverJustCompleted;

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection,
        IClientIdleLogic idleLogic)
    {
        this.sessionLogicFactory = sessionLogicFactory;
        this.sessionCollection = sessionCollection;
        this.idleLogic = idleLogic;
    }

    private List<ISessionLogic> SessionLogics => sessionCollection.SessionLogics;

    private ISessionLogic CurrentSessionLogic
    {
        get => sessionCollection.CurrentSessionLogic;
        set => sessionCollection.CurrentSessionLogic = value;
    }

    public void MarkFailoverPending() => _failoverPending = true;

    public bool FailoverJustCompleted => _failoverJustCompleted;

    public void ClearFailoverJustCompleted() => _failoverJustCompleted = false;

    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// True while an uncancelled selection token exists or more selections are queued. After an
    /// abort, the cancelled token alone no longer counts.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || sessionCollection.HasQueuedSessionSelections();

    /// <summary>
    /// A grouping weight of 0 marks a fallback. A null session, profile or grouping gives null,
    /// which is not 0, so the result is false.
    /// </summary>
    public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;

    /// <summary>
    /// Returns the earliest UnavailableAt among the current profile's sessions, or MinValue when
    /// none are registered. A current session is required.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        Profile groupingProfile = CurrentSessionLogic.Profile;
        return sessionCollection.TryGetSessionLogics(groupingProfile, out var sessionLogics)
            ? sessionLogics.Min(s => s.UnavailableAt)
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Removals are drained before selections, so a selection that RemoveSessionAsync queues is
    /// handled in the same tick. Returns false, and skips idle and session processing, when no
    /// session ends up current.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Remove sessions first
        while (sessionCollection.TryDequeueSessionRemoval(out ISessionLogic session))
        {
            await RemoveSessionAsync(session).ConfigureAwait(false);
        }

        // Add sessions next so switches can find them
        while (sessionCollection.TryDequeueSessionAddition(out Profile profile))
        {
            // A profile that already has a session gets that session back, so duplicate queued
            // additions create only one.
            await CreateSessionLogicAsync(profile);
        }


        // Switch sessions last
        while (sessionCollection.TryDequeueSessionSelection(out Profile profile))
        {
            await ProcessSwitchSessionAsync(currentTime, profile);
        }



        // On boot we might not have any profile selected, fetch the highest prioritized one
        if (CurrentSessionLogic == null)
        {
            Profile prioritizedProfile = sessionCollection.GetFirstPrioritizedProfile();
            if (prioritizedProfile !=null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, prioritizedProfile);
            }
        }

        if (CurrentSessionLogic == null)
        {
            return false;
        }

        // The idle logic sees every session, but only the current one is processed each tick.
        await idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info("Switching to " + profile.ToLogString());

        _profileSelectionCts = new CancellationTokenSource();

        // State is published once before the switch and once after it finishes.
        OnSendCurrentState?.Invoke();

        // Suspend the existing session if any
        ISessionLogic lastSessionLogic = CurrentSessionLogic;
        // Only a logged-in session is suspended, with its VPN left up. It is then processed once
        // at the same time before the new session is chosen.
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info("Suspending the previous " + CurrentSessionLogic.Profile.ToLogString());
            await CurrentSessionLogic.SuspendAsync(suspendVpn: false);
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        // A profile with no sessions yet gets exactly one newly created session.
        List<ISessionLogic> sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(
                currentTime.ToDateTimeOffset(),
                _profileSelectionCts.Token
            );
        }
        catch (OperationCanceledException)
        {
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
            // On abort the previous session stays current. Only when there is none is a session
            // picked by weight at random from the profile's sessions.
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
            CurrentSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
        }
        finally
        {
            // Disposing and clearing in finally drops the token on any outcome. Exceptions other
            // than cancellation still propagate afterwards.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            // Store the last selected profile into config
            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
            }

            // Clear the login error when switching to another profile, unless it reports an expired license
            bool profileChanged = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;
            if (profileChanged && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() is not true)
            {
                CurrentSessionLogic?.ClearLoginErrorMessage();
            }

            if (_failoverPending && profileChanged && CurrentSessionLogic != null)
            {
                _failoverJustCompleted = true;
                // After a failover, the session that was left also has its login action processing
                // reset.
                lastSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
            }

            _failoverPending = false;

            // Restart the machine from Active state.
            // Because the new session logic just got selected on the furthest point in the state machine.
            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();

            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        // Resume the new session if any
        if (CurrentSessionLogic?.IsSuspended ?? false)
        {
            Log.Info("Resuming " + CurrentSessionLogic.Profile.ToLogString() + ".");
            CurrentSessionLogic.Resume();
        }

        Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        List<ISessionLogic> foundLogics;
        if (!sessionCollection.TryGetSessionLogics(profile, out foundLogics))
        {
            foundLogics = new List<ISessionLogic>(1) { await CreateSessionLogicAsync(profile) };
        }

        return foundLogics;
    }

    /// <summary>
    /// A session whose profile already has one in the collection is skipped, so duplicates are
    /// never added.
    /// </summary>
    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        if (sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        if (sessionCollection.TryGetSessionLogic(profile, out ISessionLogic foundSessionLogic))
        {
            Log.Warn("Session for " + profile.ToLogString() + " already exists ");
            return foundSessionLogic;
        }

        Log.Info("Creating session for " + profile.ToLogString() + ".");
        var sessionLogic = await sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);

        return sessionLogic;
    }

    private async Task RemoveSessionAsync(ISessionLogic session)
    {
        Log.Info("Removing session " + session.Profile.ToLogString() + ".");

        // A session that is not in the list is neither disposed nor reported.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }

        if (session == CurrentSessionLogic)
        {
            // Removing the current session clears it and queues the next prioritized profile,
            // given the removed profile, for selection.
            CurrentSessionLogic = null;
            sessionCollection.QueueSessionSelection(sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        await session.DisposeAsync().ConfigureAwait(false);

        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic == null)
        {
            return;
        }

        await CurrentSessionLogic.SuspendAsync(suspendVpn: false);
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <summary>
    /// Logs out every logged-in session of the current profile. OnFinishProfileSwitch is raised on
    /// every path, the guard returns included.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        // Guard against logouts without profile, ie client states being processed multiple times

        if (CurrentSessionLogic?.Profile == null)
        {
            Log.Warn("No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        bool found = sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var sessionLogics);
        if (!found)
        {
            Log.Warn("No session logics found for the current profile.");
            OnFinishProfileSwitch?.Invoke();
            return;
        }

        foreach (ISessionLogic sessionLogic in sessionLogics)
        {
            if (sessionLogic.ConnectionStatus.IsLoggedIn())
            {
                sessionLogic.Logout(removeCredentials, errorMessage);
            }
        }

        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    /// <summary>
    /// Forwards to the current session, so a session must be selected before this is called.
    /// </summary>
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public async Task RemoveProfileConfigurationUserActionAsync()
    {
        await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
