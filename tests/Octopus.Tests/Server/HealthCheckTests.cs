/*
 * Covers health-check behaviour: rating an agent version against the latest version, collating
 * per-machine results, turning script output variables into a machine status after a platform
 * deprecation check, and reading the include-new-targets setting. Each test builds its inputs from
 * substitutes or literals and calls one component directly.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Versioning;

namespace Octopus.Tests.Server;

public class HealthCheckTests
{
    /// <summary>
    /// Against a latest version of 6.3.1, an equal version and 0.0.0-local give no upgrade. 5.9.9,
    /// a lower major, requires one. 6.1.4, a lower minor, has one available. 6.3.0, a lower patch,
    /// has one suggested.
    /// </summary>
    [Theory]
    [InlineData("6.3.1", UpgradeStatus.NoUpgrades)]
    [InlineData("0.0.0-local", UpgradeStatus.NoUpgrades)]
    [InlineData("5.9.9", UpgradeStatus.UpgradeRequired)]
    [InlineData("6.1.4", UpgradeStatus.UpgradeAvailable)]
    [InlineData("6.3.0", UpgradeStatus.UpgradeSuggested)]
    public void Health_check_rates_an_agent_by_how_far_its_version_lags_the_latest(string current, UpgradeStatus expected)
    {
        var status = new TentacleVersionChecker().GetUpgradeStatus(VersionFactory.CreateSemanticVersion(current), VersionFactory.CreateSemanticVersion("6.3.1"));

        Assert.Equal(expected, status);
    }

    [Fact]
    public void Health_check_fails_when_any_collected_machine_result_fails_it()
    {
        var collator = new HealthResultCollator();
        var healthy = Substitute.For<IMachineHealthSummary>();
        var failing = Substitute.For<IMachineHealthSummary>();
        failing.CausesHealthCheckToFail.Returns(true);

        collator.Add(healthy);
        // Captured before the failing result is added, so the same collator is seen going from
        // success to failure.
        var afterHealthy = collator.WasSuccessful();
        collator.Add(failing);

        Assert.True(afterHealthy);
        Assert.False(collator.WasSuccessful());
        // Both results are kept, so adding a failing result does not drop the earlier healthy one.
        Assert.Equal(2, collator.Results.Count);
    }

    [Fact]
    public void Health_check_of_an_old_windows_target_whose_script_reported_no_warnings_records_the_deprecation_warning()
    {
        var script = Substitute.For<IActionHandlerResult>();
        // The script itself reports no warnings, so a HasWarnings status at the end can only come
        // from the deprecation check acting on the OS name and version.
        script.OutputVariables.Returns(new[] { new OutputVariable("Octopus.HasWarnings", "False"), new OutputVariable("OSName", "Windows"),
            new OutputVariable("OSVersion", "6.1.7601") }.ToDictionary(v => v.Name));
        var result = ScriptRunResult.FromActionHandlerResult(script);

        // Check changes the result in place; the assertion reads the same result object
        // afterwards.
        new PlatformDeprecationChecker(Substitute.For<ITaskLogStackFactory>()).Check(result);

        Assert.Equal(MachineStatus.HasWarnings, result.GetMachineStatus());
    }

    [Fact]
    public void Health_check_step_whose_include_new_targets_setting_is_unset_does_not_include_them()
    {
        var core = new HealthCheckCore(null!, null!, null!, null!);

        // The dictionary holds no variables, so the setting is missing and the answer is false.
        Assert.False(core.ShouldIncludeNewMachinesInDeployment(new Octostache.VariableDictionary()));
    }
}
