/*
 * Tests how a lifecycle builds its phase view from environments and how the progression evaluator
 * decides whether a phase is complete. Environments gives each environment a sort order equal to
 * its position in the arguments, then reverses the array, so the code under test must sort by that
 * order and not by input order. Lifecycle builds a lifecycle kept forever; Phase builds phases
 * whose optional targets are Environments- ids followed by the name.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Tests.Core;

public class LifecycleProgressionTests
{
    static readonly SpaceId Space = new("Spaces-1");

    static StaticDeploymentEnvironment[] Environments(params string[] names)
        => names.Select((name, i) =>
        {
            var environment = new StaticDeploymentEnvironment(Space, new DeploymentEnvironmentId("Environments-" + name), name, name.ToLowerInvariant());
            environment.ChangeSortOrder(i);
            return environment;
        }).Reverse().ToArray();

    static Lifecycle Lifecycle(params Phase[] phases)
    {
        var lifecycle = new Lifecycle(Space, new LifecycleId("Lifecycles-1"), "Default", "default")
        {
            ReleaseRetentionPolicy = ReleaseRetentionPolicy.KeepForever()
        };
        lifecycle.Phases.AddRange(phases);
        return lifecycle;
    }

    static Phase Phase(string name, ReleaseRetentionPolicy? retention = null, params string[] environments)
    {
        var phase = new Phase { Name = name, ReleaseRetentionPolicy = retention };
        foreach (var environment in environments)
            phase.OptionalDeploymentTargets.Add(new DeploymentEnvironmentId("Environments-" + environment));
        return phase;
    }

    [Fact]
    public void Lifecycle_without_phases_groups_adjacent_environments_by_name_without_digits_in_sort_order()
    {
        var view = Lifecycle().BuildPhaseView(Environments("Test1", "Test2", "Prod", "Test3"));

        // Test1 and Test2 both become Test once digits are removed and are adjacent, so they form
        // one phase named Test; Test3 comes after Prod, forms its own phase and keeps its full
        // name.
        Assert.Equal(new[] { "Test", "Prod", "Test3" }, view.Select(p => p.Name));
        Assert.Equal(new[] { "Environments-Test1", "Environments-Test2" }, view[0].OptionalDeploymentTargets.Select(e => e.Value));
        // Each generated phase carries a keep-forever retention policy, like the lifecycle's own.
        Assert.All(view, p => Assert.True(p.ReleaseRetentionPolicy!.ShouldKeepForever));
    }

    [Fact]
    public void Defined_phases_inherit_retention_from_the_nearest_earlier_phase_and_an_empty_phase_takes_the_unnamed_environments()
    {
        var sevenDays = new CountBasedReleaseRetentionPolicy(7, RetentionPolicyUnit.Days);
        var lifecycle = Lifecycle(Phase("Dev", null, "Dev"), Phase("Test", sevenDays, "Test"), Phase("Anything"), Phase("Prod", null, "Prod"));

        var view = lifecycle.BuildPhaseView(Environments("Dev", "Test", "Staging", "Prod", "Dr"));

        // Dev has no policy and no earlier phase, so it takes the lifecycle's policy; Anything and
        // Prod have none and inherit Test's seven days.
        Assert.Same(lifecycle.ReleaseRetentionPolicy, view[0].ReleaseRetentionPolicy);
        Assert.Same(sevenDays, view[2].ReleaseRetentionPolicy);
        Assert.Same(sevenDays, view[3].ReleaseRetentionPolicy);
        // Staging and Dr are named by no phase, so they go to Anything, the phase with no
        // environments.
        Assert.Equal(new[] { "Environments-Staging", "Environments-Dr" }, view[2].OptionalDeploymentTargets.Select(e => e.Value));
    }

    [Fact]
    public void A_newer_failed_deployment_after_a_success_leaves_the_phase_incomplete()
    {
        var dev = new DeploymentEnvironmentId("Environments-Dev");
        var deployments = Substitute.For<IUnrestrictedDeploymentSummaries>();
        deployments.UnrestrictedSummaries.Returns(new[]
        {
            new DeploymentSummary { EnvironmentId = dev, TaskState = ServerTaskState.Success, Created = DateTimeOffset.UtcNow.AddHours(-2) },
            new DeploymentSummary { EnvironmentId = dev, TaskState = ServerTaskState.Failed, Created = DateTimeOffset.UtcNow.AddHours(-1) }
        });

        var progression = new CalvaDor.Communications.Lifecycles.LifecycleProgressionEvaluator().Evaluate(false, deployments, Environments("Dev", "Prod"), Lifecycle(Phase("Dev", null, "Dev"), Phase("Prod", null, "Prod")));

        // The Failed deployment to Dev, an hour after the Success, counts: the phase is not
        // complete and Dev stays current.
        Assert.False(progression.Phases[0].Complete);
        Assert.Equal("Dev", progression.CurrentPhase);
    }
}
