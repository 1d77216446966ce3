/*
 * Checks that StopController starts its countdown only after 3 seconds of complete, all-idle
 * snapshots and fires once. Any active or unknown row, or an incomplete snapshot, resets the
 * countdown. It also checks how ParseDelay turns hour, minute and second text into seconds.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WorkMonitor.Tests {
public class ShutdownTests {
    /// <summary>
    /// Builds a snapshot with one conversation per given state.
    /// </summary>
    static Snapshot Data(bool complete, params Activity[] states) { return new Snapshot { Complete = complete, Rows = states.Select(s => new Conversation { State = s }).ToList() }; }

    [Fact]
    public void StopControllerCountsDownAfterSettledIdleAndFiresOnce() {
        var stop = new StopController(); var idle = Data(true, Activity.Idle, Activity.Idle);
        stop.ArmSeconds(60);
        Assert.False(stop.Tick(0, idle)); stop.Tick(2.9, idle);
        Assert.True(stop.Deadline == null, "no countdown before 3 s of idle snapshots");
        stop.Tick(3, idle);
        // The deadline is the settle time 3 plus the armed 60 seconds.
        Assert.True(stop.Deadline == 63, "countdown starts after the settle");
        Assert.False(stop.Tick(62.9, idle));
        Assert.True(stop.Tick(63, idle) && stop.Fired && !stop.Armed, "fires at the deadline");
        // After firing, the controller is disarmed, so later ticks return false.
        Assert.False(stop.Tick(64, idle));
    }

    [Fact]
    public void ActivityUnknownOrIncompleteSnapshotResetsTheCountdown() {
        var idle = Data(true, Activity.Idle);
        foreach (var breaker in new[] { Data(true, Activity.Idle, Activity.Active), Data(true, Activity.Idle, Activity.Unknown), Data(false, Activity.Idle) }) {
            var stop = new StopController(); stop.ArmSeconds(60);
            stop.Tick(0, idle); stop.Tick(3, idle);
            Assert.False(stop.Tick(4, breaker)); Assert.Null(stop.Deadline);
            stop.Tick(5, idle); stop.Tick(8, idle);
            // Idle resumes at 5 and settles at 8, giving 8+60=68.
            Assert.True(stop.Deadline == 68, "the full delay restarts once idle again");
        }
    }

    [Fact]
    public void ParseDelayRules() {
        long delay;
        Assert.True(StopController.ParseDelay(" ", "", "", out delay) && delay == 300, "blank means five minutes");
        // 3600+120+3=3723.
        Assert.True(StopController.ParseDelay("1", "2", "3", out delay) && delay == 3723, "hours, minutes and seconds add up");
        // A minute or second value of 60, non-digit text and an all-zero delay are each refused.
        foreach (var bad in new[] { new[] { "", "60", "" }, new[] { "", "", "60" }, new[] { "1a", "", "" }, new[] { "0", "0", "0" } })
            Assert.False(StopController.ParseDelay(bad[0], bad[1], bad[2], out delay), "refused: " + string.Join("|", bad));
    }
}
}
