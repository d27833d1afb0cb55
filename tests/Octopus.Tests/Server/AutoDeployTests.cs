/*
 * Covers three parts of automatic deployment: AutoDeployTriggerFilter keeps the project triggers
 * that match an environment and a machine, AutoDeployMachineFilter combines several machine
 * filters, and LifecycleAutomaticPromotionEvaluator picks the next environments to promote to.
 * HealthyWebMachine supplies one target with the web role and one MachineHealthy event. Trigger
 * builds a trigger whose machine filter has event groups and categories, and optionally an
 * environment and a role.
 */
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects.ProjectTrigger;
using MachineFilterBase = CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters.AutoDeployMachineFilter;

namespace Octopus.Tests.Server;

public class AutoDeployTests
{
    static readonly SpaceId Space = new("Spaces-1");
    static readonly DeploymentEnvironmentId Production = new("Environments-1");

    static AutoDeployMachine HealthyWebMachine()
    {
        var target = new DeploymentTarget(Space, new MachineId("Machines-1"), "web01", "web01", Substitute.For<Endpoint>());
        target.ChangeRoles(["web"]);
        return new AutoDeployMachine(target, [new Event(Space, "Events-1", EventCategory.MachineHealthy, null, null, "", null)]);
    }

    static ProjectTrigger Trigger(string name, EventGroup[] groups, EventCategory[] categories, string? environment = null, string? role = null)
    {
        var filter = new MachineFilter(groups, categories);
        // An omitted environment or role leaves that list empty, which the "group" trigger shows
        // matches any environment and role.
        if (environment != null) filter.EnvironmentIds.Add(new DeploymentEnvironmentId(environment));
        if (role != null) filter.Roles.Add(role);
        return new ProjectTrigger(new ProjectTriggerId("ProjectTriggers-" + name), name, new ProjectId("Projects-1"), Space, filter, new AutoDeployAction(), false);
    }

    [Fact]
    public void Auto_deploy_keeps_the_triggers_whose_environment_events_and_roles_all_match_the_machines()
    {
        // "group" matches through the Machine event group and "exact" on every field; the next two
        // fail on environment and role, and "other-event" matches neither by group nor by
        // category.
        var triggers = new[]
        {
            Trigger("group", [EventGroup.Machine], []),
            Trigger("exact", [], [EventCategory.MachineHealthy], "Environments-1", "web"),
            Trigger("other-environment", [], [EventCategory.MachineHealthy], "Environments-2"),
            Trigger("other-role", [], [EventCategory.MachineHealthy], role: "db"),
            Trigger("other-event", [EventGroup.MachineCritical], [EventCategory.MachineUnavailable]),
        };

        var kept = new AutoDeployTriggerFilter().Filter(triggers, Production, HealthyWebMachine());

        // Kept triggers come back in their input order.
        Assert.Equal(new[] { "group", "exact" }, kept.Select(t => t.Name));
    }

    [Fact]
    public void Auto_deploy_machine_filter_needs_every_filter_and_counts_a_failing_filter_as_not_eligible()
    {
        var machine = HealthyWebMachine();
        var key = new AutoDeployKey(new ProjectId("Projects-1"), Production, new TenantId("Tenants-1"), Space);
        // refuses has no stub, so as a bool-returning substitute it answers false.
        var passes = Substitute.For<MachineFilterBase>();
        passes.MeetsCriteria(default!, default!, default!, default!).ReturnsForAnyArgs(true);
        var refuses = Substitute.For<MachineFilterBase>();
        var throws = Substitute.For<MachineFilterBase>();
        // A throwing filter makes the machine ineligible instead of letting the exception escape.
        throws.MeetsCriteria(default!, default!, default!, default!).ReturnsForAnyArgs(_ => throw new InvalidOperationException("boom"));
        var log = Substitute.For<ITaskLog>();

        Assert.True(new AutoDeployMachineFilter([passes, passes]).MeetsCriteria(machine, key, [], log));
        Assert.False(new AutoDeployMachineFilter([passes, refuses]).MeetsCriteria(machine, key, [], log));
        Assert.False(new AutoDeployMachineFilter([throws, passes]).MeetsCriteria(machine, key, [], log));
        // passes runs twice for the first set and once for the second; in the third set the
        // throwing filter comes first and passes never runs, so evaluation stops at the first
        // failing filter.
        Assert.Equal(3, passes.ReceivedCalls().Count());
    }

    [Fact]
    public void Automatic_promotion_of_a_lifecycle_with_only_optional_phases_gives_no_environments()
    {
        // The only phase is optional yet lists Production for automatic deployment, and still no
        // environment is returned.
        var phase = new Phase { Name = "Production", IsOptionalPhase = true };
        phase.AutomaticDeploymentTargets.Add(Production);
        var lifecycle = new Lifecycle(Space, new LifecycleId("Lifecycles-1"), "Optional", "optional");
        lifecycle.Phases.Add(phase);
        var environments = new[] { new StaticDeploymentEnvironment(Space, Production, "Production", "production") };

        var next = new LifecycleAutomaticPromotionEvaluator().EvaluateNextAutoDeployEnvironmentsForTenant(lifecycle, environments, [], null!, new ProjectId("Projects-1"));

        Assert.Empty(next);
    }
}
