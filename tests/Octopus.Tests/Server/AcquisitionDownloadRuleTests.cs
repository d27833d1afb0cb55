/*
 * Checks AcquisitionTaskPlanner.CalculateDownloadOnMachine, which decides from the steps needing a
 * package whether the target downloads it (true) or the server pushes it (false). A package on the
 * built-in feed is pushed whatever the steps ask, and the reason is logged verbosely; for other
 * feeds, a single step asking for download on the target is enough.
 */
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Packages;
using Octopus.Versioning;

namespace Octopus.Tests.Server;

public class AcquisitionDownloadRuleTests
{
    static readonly ExecutionsWorker Machine = new("Machines-1", "web-01", null!, false, false, null!, null, null, null!, false, "web-01", null, null, null, null, null);

    /// <summary>
    /// The third argument is the step's wish to download on the target; the other flags are false
    /// and no machines are listed.
    /// </summary>
    static PackageRequiredByAction Required(string actionId, PackageIdentity package, bool downloadOnTarget) =>
        new(new ActionPackageReferenceName(actionId, "", null), package, downloadOnTarget, false, false, []);

    [Fact]
    public void A_package_from_the_built_in_feed_is_always_pushed_from_the_server_even_when_a_step_asks_to_download_it_on_the_target()
    {
        var package = new PackageIdentity("Acme.Web", VersionFactory.CreateVersion("1.0.0", VersionFormat.Semver), "feeds-builtin");
        var taskLog = Substitute.For<ITaskLog>();

        // The package feed "feeds-builtin" matches the built-in id "Feeds-BuiltIn" despite the
        // different case, and that overrides the step's request.
        Assert.False(AcquisitionTaskPlanner.CalculateDownloadOnMachine(package, [Required("Actions-1", package, true)], Machine, "Feeds-BuiltIn", taskLog));
        taskLog.Received(1).Verbose(Arg.Is<string>(m => m.Contains("uses the built-in feed")));
    }

    [Fact]
    public void When_steps_disagree_on_an_external_package_it_is_downloaded_on_the_target()
    {
        var package = new PackageIdentity("Acme.Web", VersionFactory.CreateVersion("1.0.0", VersionFormat.Semver), "feeds-nuget");

        // One step asking and one not gives true; only the step that does not ask gives false.
        Assert.True(AcquisitionTaskPlanner.CalculateDownloadOnMachine(package,
            [Required("Actions-1", package, false), Required("Actions-2", package, true)], Machine, "feeds-builtin", Substitute.For<ITaskLog>()));
        Assert.False(AcquisitionTaskPlanner.CalculateDownloadOnMachine(package,
            [Required("Actions-1", package, false)], Machine, "feeds-builtin", Substitute.For<ITaskLog>()));
    }
}
