using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The profiles, one session logic per profile and the current session. Changes come in as
/// queued removals, additions and selections that SessionCollectionLogic applies on its tick.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<ISessionLogic> _removals = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private ISessionLogic _currentSessionLogic;

    /// <summary>
    /// Raised with the session about to become current (null for none), before it does.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;

    /// <summary>
    /// Raised when a profile selection is queued.
    /// </summary>
    public event Action OnStartProfileSwitch;

    public List<Profile> Profiles { get; set; } = new();

    /// <summary>
    /// The profile last chosen (by the user, the stored settings or a failover); in a profile
    /// group the current session may belong to another profile of the group.
    /// </summary>
    public Profile SelectedProfile { get; set; }

    public List<ISessionLogic> SessionLogics { get; } = new();

    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (_currentSessionLogic == value)
            {
                return;
            }
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    /// <summary>
    /// Selects the profile: makes it the selected profile and queues a session for it and for
    /// every other profile of its group, then the selection. A null profile is ignored.
    /// </summary>
    public void QueueSessionSelection(Profile profile)
    {
        if (profile == null)
        {
            return;
        }

        SelectedProfile = profile;
        foreach (var groupProfile in Profiles.Where(profile.IsInSameGroupAs).DefaultIfEmpty(profile))
        {
            QueueSessionAddition(groupProfile);
        }
        _selections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>
    /// Queues a session for the profile unless it has one or one is queued.
    /// </summary>
    public void QueueSessionAddition(Profile profile)
    {
        if (TryGetSessionLogic(profile, out _) || _additions.Any(queued => queued.ExtractedId == profile.ExtractedId))
        {
            return;
        }
        _additions.Enqueue(profile);
    }

    public void QueueSessionRemoval(ISessionLogic sessionLogic) => _removals.Enqueue(sessionLogic);

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => _removals.TryDequeue(out sessionLogic);

    public bool TryDequeueSessionAddition(out Profile profile) => TryDequeue(_additions, out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => TryDequeue(_selections, out profile);

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    /// <summary>
    /// The session of the profile (same id).
    /// </summary>
    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(session => session.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic != null;
    }

    /// <summary>
    /// The sessions of the profile's group (only its own session when it is in no group).
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = SessionLogics.Where(session => profile.IsInSameGroupAs(session.Profile)).ToList();
        return sessionLogics.Count > 0;
    }

    /// <summary>
    /// The profile to use when none is current: the selected profile, else the profile of its
    /// group with the highest weight, else the first profile. The excluded profile (one being
    /// removed) is never returned.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile excluded = null)
    {
        var candidates = Profiles.Where(profile => !ReferenceEquals(profile, excluded)).ToList();
        if (SelectedProfile != null && candidates.Contains(SelectedProfile))
        {
            return SelectedProfile;
        }

        return candidates
                   .Where(profile => SelectedProfile?.IsInSameGroupAs(profile) == true)
                   .OrderByDescending(profile => profile.Grouping?.Weight ?? 0)
                   .FirstOrDefault()
               ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// A queued profile is taken as the profile now in Profiles with its id, since the profiles
    /// may have been loaded anew since it was queued.
    /// </summary>
    private bool TryDequeue(ConcurrentQueue<Profile> queue, out Profile profile)
    {
        if (!queue.TryDequeue(out var queued))
        {
            profile = null;
            return false;
        }
        profile = Profiles.Find(p => p.ExtractedId == queued.ExtractedId) ?? queued;
        return true;
    }

    /// <summary>
    /// Disposes every session; no session is current afterwards.
    /// </summary>
    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        foreach (var sessionLogic in SessionLogics.ToList())
        {
            Log.Info("Disposing session for " + sessionLogic.Profile.ToLogString() + ".");
            await sessionLogic.DisposeAsync().ConfigureAwait(false);
        }
        SessionLogics.Clear();
    }
}
