/*
 * Checks that the tentacle upgrade check over deployment targets reports an upgrade as required
 * and lists only the machines whose status is UpgradeRequired. Two healthy online targets are
 * built: one where an upgrade is merely available and one where it is required. The health map is
 * keyed by the machine id string.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Summary;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using Octopus.Versioning;

namespace Octopus.Tests.Core.Summary;

public class SummaryHelpersTests
{
    [Fact]
    public void Only_machines_that_require_an_upgrade_are_listed_for_a_tentacle_upgrade()
    {
        var current = new DeploymentTarget(new SpaceId("Spaces-1"), new MachineId("Machines-1"), "web01", "web01", Substitute.For<Endpoint>());
        current.Online(MachineStatus.Online, VersionFactory.CreateSemanticVersion("6.1.4"), UpgradeStatus.UpgradeAvailable, true, "sha256RSA", ".NET 8", null);
        var outdated = new DeploymentTarget(new SpaceId("Spaces-1"), new MachineId("Machines-2"), "web02", "web02", Substitute.For<Endpoint>());
        outdated.Online(MachineStatus.Online, VersionFactory.CreateSemanticVersion("5.9.9"), UpgradeStatus.UpgradeRequired, true, "sha256RSA", ".NET 8", null);
        var health = new Dictionary<string, MachineModelHealthStatus> { ["Machines-1"] = MachineModelHealthStatus.Healthy, ["Machines-2"] = MachineModelHealthStatus.Healthy };

        // The first out value is discarded. Only the list of machines needing a tentacle upgrade
        // is checked, and Machines-1 with UpgradeAvailable must not appear in it.
        var required = SummaryHelpers.CheckIfTentacleUpgradesRequiredForMachines([current, outdated], health, out _, out var tentacleUpgrades);

        Assert.True(required);
        Assert.Equal(new[] { "Machines-2" }, tentacleUpgrades);
    }
}
