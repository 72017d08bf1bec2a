using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Client.Logic.Client;

/// <summary>
/// Chooses the session to use among the sessions of a profile group.
/// </summary>
public static class SessionSelectionExtensions
{
    /// <summary>
    /// How long a profile whose controller could not be reached is passed over.
    /// </summary>
    public static readonly TimeSpan UnavailableRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A single session is taken as it is. In a group the profiles are tried in random order by
    /// weight, the fallback profiles (weight 0) last, skipping those found unavailable in the last
    /// minutes; the first whose controller answers (or can't be judged because DNS doesn't answer)
    /// is chosen. When none answers, the one that failed longest ago is chosen.
    /// </summary>
    /// <exception cref="OperationCanceledException">The selection was aborted.</exception>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        var random = new Random();
        var primaries = sessionLogics.Where(session => Weight(session) > 0).ToList();
        var fallbacks = sessionLogics.Where(session => Weight(session) == 0).ToList();
        var candidates = OrderByWeight(primaries, random).Concat(fallbacks.OrderBy(_ => random.Next()))
            .Where(session => now - session.UnavailableAt >= UnavailableRetryDelay);

        foreach (var session in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Log.Info("Checking the controller of " + session.Profile.ToLogString() + ".");
            // An abort ends the wait at once; a check still running is left to finish on its own.
            var reachable = await session.IsControllerReachable(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (reachable != false)
            {
                return session;
            }
        }

        Log.Warn("No profile of the group is available.");
        return sessionLogics.OrderBy(session => session.UnavailableAt).First();
    }

    /// <summary>
    /// One session at random, each as likely as its weight (all alike when no weight is set).
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random) =>
        OrderByWeight(sessionLogics, random).FirstOrDefault();

    private static int Weight(ISessionLogic session) => session.Profile.Grouping?.Weight ?? 1;

    private static IEnumerable<ISessionLogic> OrderByWeight(List<ISessionLogic> sessionLogics, Random random)
    {
        var remaining = sessionLogics.ToList();
        while (remaining.Count > 0)
        {
            var total = remaining.Sum(Weight);
            ISessionLogic chosen = remaining[0];
            if (total > 0)
            {
                var pick = random.Next(total);
                foreach (var session in remaining)
                {
                    pick -= Weight(session);
                    if (pick < 0)
                    {
                        chosen = session;
                        break;
                    }
                }
            }
            else
            {
                chosen = remaining[random.Next(remaining.Count)];
            }

            remaining.Remove(chosen);
            yield return chosen;
        }
    }
}
