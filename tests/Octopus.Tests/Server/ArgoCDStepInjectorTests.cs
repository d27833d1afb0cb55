/*
 * Tests the injector that adds follow-up steps after an Argo CD image-tag update step, and the
 * handler that waits for pull requests to be merged. One toggle substitute backs all three feature
 * toggles, and Injector sets it on or off before building the injector. Step builds a
 * single-action step whose properties choose the verification method, the sync mode and the sync
 * environments. The injector tests check which steps come back and their ids, names, action types,
 * triggers and conditions. The last test runs the wait handler on a plan whose Argo action carries
 * default custom properties and checks that the task is not paused.
 */
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using Octopus.FeatureToggles;
using Octopus.Variables;

namespace Octopus.Tests.Server;

public class ArgoCDStepInjectorTests
{
    /// <summary>
    /// One substitute shared by all three toggle wrappers, so a single IsEnabled setup turns them
    /// all on or all off together.
    /// </summary>
    readonly IOctopusFeatureToggleSource toggles = Substitute.For<IOctopusFeatureToggleSource>();

    ArgoCDUpdateApplicationImageTagsStepInjector Injector(bool togglesOn = true)
    {
        // Any toggle name gets the same answer, so these tests cannot switch one toggle without
        // switching the others.
        toggles.IsEnabled(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(togglesOn);
        return new ArgoCDUpdateApplicationImageTagsStepInjector(new WaitForArgoCDPullRequestsFeatureToggle(toggles),
            new VerifyArgoCDApplicationHealthFeatureToggle(toggles), new ArgoCDSyncFeatureToggle(toggles));
    }

    /// <summary>
    /// A null verificationMethod leaves the verification property out of the dictionary entirely,
    /// which is different from setting it to an empty string.
    /// </summary>
    static ExecutionStep Step(string? verificationMethod, string syncMode, string syncEnvironments)
    {
        var properties = new PropertiesDictionary
        {
            ["Octopus.Action.ArgoCD.Sync.Mode"] = syncMode,
            ["Octopus.Action.ArgoCD.Sync.Environments"] = syncEnvironments,
        };
        if (verificationMethod != null)
            properties["Octopus.Action.ArgoCD.StepVerification.Method"] = verificationMethod;
        // The long run of positional flags and null arguments only fills the action constructor.
        // What these tests vary is the action type and the properties dictionary.
        var action = new ExecutionAction("Actions-1", "Update tags", ArgoCDActionNames.UpdateArgoCDApplicationImageTags, "3", "", "", null!, null!,
            false, true, false, true, true, true, false, false, false, false, false, false, false, false,
            null!, ExecutionActionCondition.Success, new ReferenceCollection(), properties, [], null!, [], null, null!);
        // The step id Steps-1 and the step number 3 are the values that the injected step ids and
        // names are expected to derive from.
        return new ExecutionStep("Steps-1", "Update tags", "3", 3, false, ExecutionStepPackageRequirement.LetOctopusDecide,
            ExecutionStepStartTrigger.StartAfterPrevious, ExecutionStepCondition.Success, new PropertiesDictionary(), [action], "update-tags");
    }

    /// <summary>
    /// Environments-2 has Environments-1 as its parent. The tests use it to see whether sync
    /// environments are matched against the parent or the child.
    /// </summary>
    static readonly ExecutionEnvironment ChildOfProduction = new(new DeploymentEnvironmentId("Environments-2"), "Production EU", false, new DeploymentEnvironmentId("Environments-1"));

    [Fact]
    public async Task A_health_verified_argo_step_that_syncs_here_is_followed_by_merge_wait_sync_and_health_wait_numbered_under_it()
    {
        var asked = new List<string>();
        // Per-environment sync names the parent, Environments-1, while the deployment targets its
        // child, and in this case a sync step is expected. The factory records every name it is
        // asked for.
        var steps = await Injector().GetInjectedSteps(Step("ArgoCDApplicationHealthy", "PerEnvironment", "Environments-1"), ChildOfProduction,
            CancellationToken.None, name => { asked.Add(name); return new CorrelationId(name); });

        // The injected ids add .1, .2 and .3 to the parent step id in the order merge wait, sync,
        // health wait. The names number the steps under the parent's step number, for example 3.1.
        Assert.Equal(["Steps-1.1", "Steps-1.2", "Steps-1.3"], steps.Select(s => s.StepId));
        Assert.Equal(["Octopus.WaitForArgoCDPullRequestsMerged", "Octopus.TriggerArgoCDSync", "Octopus.VerifyArgoCDApplicationHealthy"],
            steps.Select(s => Assert.Single(s.Actions).ActionType));
        Assert.Equal("Step 3.1: Waiting for pull requests to be merged for 'Update tags'", steps[0].Name);
        // The sync action id is the sync action name followed by the original action id,
        // Actions-1.
        Assert.Equal("TriggerArgoCDSync-Actions-1", steps[1].Actions.Single().ActionId);
        Assert.All(steps, s => Assert.Equal(ExecutionStepStartTrigger.StartAfterPrevious, s.StartTrigger));
        // Every injected step starts after the previous one under the Always condition, not the
        // Success condition of the step it follows.
        Assert.All(steps, s => Assert.Equal(ExecutionStepCondition.Always, s.Condition));
        // The correlation id factory is never called while these steps are built.
        Assert.Empty(asked);
    }

    [Fact]
    public async Task A_merge_verified_step_only_waits_for_merges_and_the_sync_follows_the_parent_environment_not_the_child()
    {
        // Here the sync environments name only the child, Environments-2, and no sync step is
        // expected. PullRequestMerged verification adds no health wait either, so only the merge
        // wait is left.
        var steps = await Injector().GetInjectedSteps(Step("PullRequestMerged", "PerEnvironment", "Environments-2"), ChildOfProduction,
            CancellationToken.None, name => new CorrelationId(name));

        var step = Assert.Single(steps);
        Assert.Equal("Octopus.WaitForArgoCDPullRequestsMerged", step.Actions.Single().ActionType);
    }

    [Fact]
    public async Task With_the_argo_toggles_off_nothing_is_injected()
    {
        // Even health verification with AllEnvironments sync injects nothing while the toggles are
        // off.
        var steps = await Injector(togglesOn: false).GetInjectedSteps(Step("ArgoCDApplicationHealthy", "AllEnvironments", ""), ChildOfProduction,
            CancellationToken.None, name => new CorrelationId(name));

        Assert.Empty(steps);
    }

    [Fact]
    public async Task Waiting_for_pull_requests_does_not_pause_the_deployment_when_the_argo_step_created_none()
    {
        // Sets every toggle on directly, because this test builds the handler itself instead of
        // calling Injector.
        toggles.IsEnabled(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(true);
        var argoAction = new ExecutionAction("Actions-1", "Update tags", ArgoCDActionNames.UpdateArgoCDApplicationImageTags, "3", "", "", null!, null!,
            false, true, false, true, true, true, false, false, false, false, false, false, false, false,
            null!, ExecutionActionCondition.Success, new ReferenceCollection(), new PropertiesDictionary(), [], null!, [], null, new ArgoCDActionCustomProperties());
        var step = new ExecutionStep("Steps-1", "Update tags", "3", 3, false, ExecutionStepPackageRequirement.LetOctopusDecide,
            ExecutionStepStartTrigger.StartAfterPrevious, ExecutionStepCondition.Success, new PropertiesDictionary(), [argoAction], "update-tags");
        // A minimal plan around the single step, with empty collections or substitutes for the
        // parts this handler run does not check.
        var plan = new ExecutionPlan(Substitute.For<IExecution>(), new ExecutionProcess("Projects-1", [step]), new DeploymentState(),
            new DeploymentManifest(new VariableCollection(), new ProjectId("Projects-1"), new DeploymentEnvironmentId("Environments-1"), new ChannelId("Channels-1"), null!, new ReferenceCollection()),
            new TenantTags(null!, null), "", new ExecutionEnvironment(new DeploymentEnvironmentId("Environments-1"), "Production", false),
            new DeploymentConnectivityPolicy(), new ProjectId("Projects-1"), new ExecutionPlan.SyncRoot("sync"), "Deploy");
        // The planned action has the same id, Actions-1, as the Argo action inside the plan.
        var command = new ActionCommand(new PlannedAction { ActionId = "Actions-1", TriggeringActionName = "Update tags" }, plan, null!);
        var taskContext = Substitute.For<ITaskContext>();

        await new WaitForArgoCDPullRequestsMergedActionHandler(taskContext, new TagTesterFactory(Substitute.For<IUnitOfWorkExecutor>()), null!, new WaitForArgoCDPullRequestsFeatureToggle(toggles))
            .Execute(command, Substitute.For<ITaskLog>(), CancellationToken.None);

        // The handler must finish without asking the task context to pause.
        taskContext.DidNotReceive().Pause();
    }
}
