/*
 * Checks FrameSchedule, which keeps frame deadlines on a fixed grid of period ticks from a start
 * tick. Advance moves to the next deadline and reports how many frames a late tick skipped. Rebase
 * starts a new grid at a given tick with a new period.
 */
using ELM.Model.Timing;
using Xunit;

namespace ELM.Tests.Model
{
    public class FrameScheduleTests
    {
        [Fact]
        public void LateTickSkipsMissedFramesAndStaysOnTheGrid()
        {
            var schedule = new FrameSchedule(0, 10);
            Assert.Equal(10, schedule.NextTargetTicks);

            // Now 12 is past target 10 but before 20, so nothing is skipped and the target moves
            // on one period.
            Assert.Equal(0, schedule.Advance(12));
            Assert.Equal(20, schedule.NextTargetTicks);

            // On-time target 30, now 55: frames at 30, 40 and 50 have passed; two are skipped.
            Assert.Equal(2, schedule.Advance(55));
            // The next target stays on the grid at 50, the last grid point not after now, rather
            // than moving to 55 plus a period.
            Assert.Equal(50, schedule.NextTargetTicks);
        }

        [Fact]
        public void RebaseAnchorsANewGridAtNow()
        {
            var schedule = new FrameSchedule(0, 10);
            schedule.Rebase(37, 4);
            Assert.Equal(4, schedule.PeriodTicks);
            // The new grid starts at the rebase tick, so the next target is one new period later:
            // 37 + 4 = 41.
            Assert.Equal(41, schedule.NextTargetTicks);
        }
    }
}
