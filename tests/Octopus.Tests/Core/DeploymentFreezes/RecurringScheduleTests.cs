/*
 * Checks that a weekly freeze spilling into the next week is still reported as current there, with
 * its own start and end.
 */
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Resources;

namespace Octopus.Tests.Core.DeploymentFreezes;

public class RecurringScheduleTests
{
    [Fact]
    public void A_weekly_freeze_running_past_the_end_of_its_week_is_current_in_the_next_week()
    {
        var schedule = new WeeklyRecurringSchedule(1, DaysOfWeek.Saturday);
        var start = new DateTimeOffset(2030, 1, 5, 22, 0, 0, TimeSpan.Zero); // a Saturday
        var end = new DateTimeOffset(2030, 1, 7, 2, 0, 0, TimeSpan.Zero); // the Monday after
        var sunday = new DateTimeOffset(2030, 1, 6, 10, 0, 0, TimeSpan.Zero);

        // Sunday lies inside the Saturday-to-Monday occurrence, so the original dates come back
        // unchanged.
        Assert.Equal((start, end), schedule.GetCurrentScheduleDates(sunday, start, end));
    }
}
