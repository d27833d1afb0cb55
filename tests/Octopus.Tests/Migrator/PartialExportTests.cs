/*
 * Pins down how PartialExportCommand.ParseReleaseExpression turns an ignore-history flag and an
 * expression into a release range kind with lower and upper boundaries, and which inputs it
 * rejects with ControlledFailureException.
 */
using Octopus.Migrator.Cli.Commands;
using Octopus.Shared;
using static Octopus.Migrator.ExportProcess.PartialExporterConfiguration;

namespace Octopus.Tests.Migrator;

public class PartialExportTests
{
    [Fact]
    public void Release_expression_selects_all_a_range_or_one_version_and_ignoring_history_drops_releases()
    {
        // A null expression is accepted when history is ignored, so the flag alone yields
        // IgnoreReleases.
        Assert.Equal(ReleaseRangeKind.IgnoreReleases, PartialExportCommand.ParseReleaseExpression(true, null!).releaseRangeKind);
        Assert.Equal(ReleaseRangeKind.All, PartialExportCommand.ParseReleaseExpression(false, "*").releaseRangeKind);

        var range = PartialExportCommand.ParseReleaseExpression(false, "2.5.0 -> 3.1.0");
        Assert.Equal((ReleaseRangeKind.BetweenAndIncluding, "2.5.0", "3.1.0"), (range.releaseRangeKind, range.lowerBoundary.ToString(), range.upperBoundary.ToString()));

        // Equal ends, 2.5.0 to 2.5.0, collapse to ExactMatch, and "1.0.0-beta" is one pre-release
        // version with Release "beta", not a range.
        Assert.Equal(ReleaseRangeKind.ExactMatch, PartialExportCommand.ParseReleaseExpression(false, "2.5.0-2.5.0").releaseRangeKind);
        var preRelease = PartialExportCommand.ParseReleaseExpression(false, "1.0.0-beta");
        Assert.Equal((ReleaseRangeKind.ExactMatch, "beta"), (preRelease.releaseRangeKind, preRelease.lowerBoundary.Release));
    }

    /// <summary>
    /// Each row must fail: a version given while history is ignored, a lower end 3.0.0 above an
    /// upper end 2.0.0, and text that is not a version.
    /// </summary>
    [Theory]
    [InlineData(true, "1.0.0")]
    [InlineData(false, "3.0.0-2.0.0")]
    [InlineData(false, "not a version")]
    public void Release_expression_refuses_history_with_releases_a_reversed_range_and_garbage(bool ignoreHistory, string expression)
        => Assert.Throws<ControlledFailureException>(() => PartialExportCommand.ParseReleaseExpression(ignoreHistory, expression));
}
