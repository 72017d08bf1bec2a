using Shared.Base.Types;
using Xunit;

namespace Shared.Tests.Base;

public class RetryTimerTests
{
    /// <summary>
    /// VpnDriverLogic sets its timer inactive after a good pass, so the driver's site statuses are
    /// applied on the next tick rather than a retry interval later.
    /// </summary>
    [Fact]
    public void ATimerSetInactiveIsDueAtOnce()
    {
        var now = Time.GetTimeInSecondsSinceStart();
        var timer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        timer.RestartTimer(now);
        Assert.False(timer.HasTimedOut(now));

        timer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        Assert.True(timer.HasTimedOut(now));
    }
}
