/*
 * Checks the step thresholds of the target licence warning calculator against a stubbed SQL
 * executor. Also checks the event factory that turns a warning level into an audit event.
 */
using CalvaDor.ScheduledJobs.Jobs.LimitWarning;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;

namespace Octopus.Tests.Server;

public class LicenseUsageWarningTests
{
    static LimitWarningStatus TargetWarning(string limit, int targetsInUse)
    {
        // The schema checks find both columns, so the count comes from the licence hash query.
        var sql = Substitute.For<IRawSqlQueryExecutor>();
        // Any query containing COL_LENGTH answers 1, and every other scalar query answers the
        // in-use count.
        sql.ExecuteScalar<int>(Arg.Any<string>(), Arg.Any<IDictionary<string, object?>?>(), Arg.Any<string?>(), Arg.Any<TimeSpan?>())
            .Returns(c => c.ArgAt<string>(0).Contains("COL_LENGTH") ? 1 : targetsInUse);
        return new TargetLicenseUsageWarningCalculator(sql).GetLimitWarning(new LicenseKey { TargetLimit = TargetsLicenseLimit.Parse(limit) });
    }

    /// <summary>
    /// With a limit of 100, 79 is under, 92 sits between the 90 and 95 steps, and 120 over the
    /// limit still reports AtLimit. An unlimited key never warns.
    /// </summary>
    [Theory]
    [InlineData("100", 79, LimitWarningStatus.UnderLimit)]
    [InlineData("100", 80, LimitWarningStatus.FirstWarning)]
    [InlineData("100", 92, LimitWarningStatus.SecondWarning)]
    [InlineData("100", 95, LimitWarningStatus.ThirdWarning)]
    [InlineData("100", 120, LimitWarningStatus.AtLimit)]
    [InlineData("Unlimited", 5000, LimitWarningStatus.UnderLimit)]
    public void Target_usage_warning_rises_at_80_90_95_and_100_percent_of_the_licensed_limit(string limit, int inUse, LimitWarningStatus expected)
        => Assert.Equal(expected, TargetWarning(limit, inUse));

    [Fact]
    public void Limit_warning_event_names_the_level_and_the_limit_and_no_event_exists_under_the_limit()
    {
        // Build takes the id for the new event.
        var evt = LicenseUsageLimitEventFactory.Create(LimitWarningStatus.SecondWarning, "Target").Build("Events-1");
        Assert.Equal(EventCategory.LicenseUsageSecondWarning, evt.Category);
        Assert.Equal("License Usage Limit for Target 90%", evt.Message);
        // UnderLimit has no event to raise, so the factory throws instead of returning a builder.
        Assert.Throws<InvalidOperationException>(() => LicenseUsageLimitEventFactory.Create(LimitWarningStatus.UnderLimit, "Target"));
    }
}
