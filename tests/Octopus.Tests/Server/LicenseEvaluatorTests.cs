/*
 * Runs the licence evaluator against a fixed clock and chosen usage figures to check which keys it
 * accepts and which it refuses.
 */
using CalvaDor.Licensing;
using Octopus.Versioning.Semver;

namespace Octopus.Tests.Server;

public class LicenseEvaluatorTests
{
    static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The defaults describe a server with one machine and one node whose build date equals the
    /// fixed clock.
    /// </summary>
    static LicenseUsage Usage(int machines = 1, int nodes = 1) => new()
    {
        Now = Now,
        NumberOfMachines = machines,
        NumberOfNodes = nodes,
        RunningVersion = new SemanticVersion(2026, 1, 0),
        RunningVersionBuildDate = Now.UtcDateTime,
    };

    [Fact]
    public void Licence_check_refuses_expired_trials_over_free_limits_lapsed_maintenance_obsolete_keys_and_extra_nodes()
    {
        var paid = new LicenseKey { MachineLimit = 100, ValidFrom = Now.AddMonths(-6) };
        Assert.True(LicenseEvaluator.Evaluate(paid, Usage()).IsCompliant);

        // With the same 21 machines, a trial started three days ago is refused while one started a
        // day ago is still accepted.
        Assert.False(LicenseEvaluator.Evaluate(LicenseKey.Trial(Now.AddDays(-3).UtcDateTime), Usage(machines: 21)).IsCompliant);
        Assert.True(LicenseEvaluator.Evaluate(LicenseKey.Trial(Now.AddDays(-1).UtcDateTime), Usage(machines: 21)).IsCompliant);

        // The running build date is three years after this key's start, which is beyond its update
        // cover.
        var lapsed = new LicenseKey { MachineLimit = 100, ValidFrom = Now.AddYears(-3) };
        var lapsedResult = LicenseEvaluator.Evaluate(lapsed, Usage());
        Assert.False(lapsedResult.IsCompliant);
        Assert.Contains("covers updates for one year", lapsedResult.Message);

        Assert.False(LicenseEvaluator.Evaluate(new LicenseKey { Version = new Version(1, 0) }, Usage()).IsCompliant);
        Assert.False(LicenseEvaluator.Evaluate(paid, Usage(nodes: 2)).IsCompliant);
    }
}
