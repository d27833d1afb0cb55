/*
 * Tests how the execution pipeline selector decides whether a server task uses the V2 pipeline,
 * and two of the compatibility rules it can draw on. Select builds a fresh selector on each call
 * from shared substitutes for the project store, compatibility detector, anomaly check and toggle
 * sources, and re-stubs them first. The tests pin down these rules. An unsupported task type gives
 * false even with a project opt-in. A project's own choice overrides detection. Without a project
 * choice, an anomaly or an incompatibility gives false. The rule tests call each rule directly
 * with a substituted task data provider.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.PipelineSelector;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Tests.Server;

public class PipelineSelectorTests
{
    /// <summary>
    /// xUnit creates a new test class instance for each test, so these substitutes and their stubs
    /// are shared only by the Select calls within one test.
    /// </summary>
    readonly IReadOnlyDocumentStore<Project, string> projects = Substitute.For<IReadOnlyDocumentStore<Project, string>>();
    readonly IV2PipelineCompatibilityDetector detector = Substitute.For<IV2PipelineCompatibilityDetector>();
    readonly IPreventExecutionOnV2PipelineWhenAnAnomalyExists anomalies = Substitute.For<IPreventExecutionOnV2PipelineWhenAnAnomalyExists>();
    readonly IInstanceFeatureToggleSource instanceToggles = Substitute.For<IInstanceFeatureToggleSource>();
    readonly IOctopusFeatureToggleSource slugToggles = Substitute.For<IOctopusFeatureToggleSource>();

    // Every toggle on; the compatibility detection toggle is on by default.
    Task<bool> Select(string taskName, bool? projectOptIn, bool compatible = true, bool anomaly = false, bool resilient = true)
    {
        // The resilient toggle reads the instance source, so the resilient parameter switches it
        // alone. Every slug-based toggle is forced on.
        instanceToggles.GetValue(Arg.Any<string>()).Returns(resilient);
        slugToggles.IsEnabled(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(true);
        // A null opt-in makes the store return no project, so the selector must decide without a
        // project choice. Otherwise the given bool is passed as the project's last constructor
        // argument.
        projects.GetOrNullAsync("Projects-1", Arg.Any<CancellationToken>())
            .Returns(projectOptIn == null ? null! : new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1", projectOptIn));
        detector.IsCompatible(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>()).Returns(compatible);
        anomalies.HasDetectedAnomalyFor(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>()).Returns(anomaly);

        // The task name sets the task type, and the task points at the stubbed project Projects-1.
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), taskName, "", DateTimeOffset.UtcNow, new ServerTaskWeight(1))
            { ProjectId = new ProjectId("Projects-1") };
        var selector = new ExecutionPipelineSelector(new ResilientExecutionsFeatureToggle(instanceToggles), new EnableExecutionsV2CompatibilityDetectionFeatureToggle(),
            new EnableAutomaticPipelineSelectorFeatureToggle(slugToggles), projects, detector, anomalies,
            new RespectAnomaliesDuringPipelineSelectionFeatureToggle(slugToggles), Substitute.For<Serilog.ILogger>());
        return selector.ShouldUseExecutionsV2Pipeline(task, CancellationToken.None);
    }

    [Fact]
    public async Task Pipeline_selector_follows_the_projects_own_choice_before_any_toggle_or_detection()
    {
        // The project opts in although detection reports incompatible, and opts out of a
        // RunbookRun that detection finds compatible; both results follow the project.
        Assert.True(await Select("Deploy", projectOptIn: true, compatible: false));
        Assert.False(await Select("RunbookRun", projectOptIn: false));
        // Neither decision called the detector, so a project choice short-circuits detection.
        await detector.DidNotReceiveWithAnyArgs().IsCompatible(default!, default);
    }

    [Fact]
    public async Task Without_a_project_choice_the_detected_compatibility_decides_unless_an_anomaly_was_found()
    {
        Assert.True(await Select("Deploy", projectOptIn: null));
        Assert.False(await Select("Deploy", projectOptIn: null, compatible: false));
        // Compatibility defaults to true here, yet a detected anomaly still gives false while the
        // respect-anomalies toggle is on.
        Assert.False(await Select("Deploy", projectOptIn: null, anomaly: true));
    }

    [Fact]
    public async Task Unsupported_task_types_and_a_disabled_resilient_toggle_always_give_v1()
    {
        // Health is not a supported task type, so even a project opt-in gives false.
        Assert.False(await Select("Health", projectOptIn: true));
        // With the instance toggle off, the result is false even though detection reports
        // compatible.
        Assert.False(await Select("Deploy", projectOptIn: null, resilient: false));
    }

    [Fact]
    public async Task The_concurrency_rule_finds_no_incompatibility_in_a_process_without_steps()
    {
        var data = Substitute.For<ICompatibilityDetectorServerTaskDataProvider>();
        var process = Substitute.For<IProcess>();
        // An empty process and an empty target list leave the rule nothing to flag.
        process.GetResolvedSteps().Returns(Array.Empty<DeploymentStep>());
        data.GetProcess(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>()).Returns(process);
        var targets = Substitute.For<IDeploymentTargetFinder>();
        targets.FindAll(Arg.Any<DeploymentTargetCriteria>(), Arg.Any<CancellationToken>()).Returns(new List<DeploymentTarget>());
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "Deploy", "", DateTimeOffset.UtcNow, new ServerTaskWeight(1))
            { ProjectId = new ProjectId("Projects-1") };

        var result = await new ExecutionConcurrencyCompatibilityRule(data, Substitute.For<IReadOnlyDocumentStore<Tenant, string>>(), targets)
            .DetectIncompatibilitiesWithV2Pipeline(task, CancellationToken.None);

        Assert.False(result.IncompatibilityWithV2PipelineFound);
    }

    [Fact]
    public async Task The_overhead_rule_does_not_estimate_when_the_previous_similar_run_used_the_v2_pipeline()
    {
        var data = Substitute.For<ICompatibilityDetectorServerTaskDataProvider>();
        var previous = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-0"), "Deploy", "", DateTimeOffset.UtcNow.AddHours(-1), new ServerTaskWeight(1));
        // Queue then StartExecuting records V2Resilient as the previous task's pipeline. This is
        // what lets the rule skip its estimate.
        previous.Queue();
        previous.StartExecuting("1.0.0", DateTimeOffset.UtcNow.AddHours(-1), ExecutionPipeline.V2Resilient);
        // The provider names ServerTasks-0 as the most recent successful similar task, with no
        // machine ids. The task store below returns the previous task for that id.
        data.DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>())
            .Returns((new ReferenceCollection(), new ServerTaskId("ServerTasks-0")));
        var serverTasks = Substitute.For<IReadOnlyDocumentStore<ServerTask, string>>();
        serverTasks.GetOrNullAsync("ServerTasks-0", Arg.Any<CancellationToken>()).Returns(previous);
        // Every slug toggle now reports disabled, including the one passed to this rule.
        slugToggles.IsEnabled(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(false);
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "Deploy", "", DateTimeOffset.UtcNow, new ServerTaskWeight(1))
            { ProjectId = new ProjectId("Projects-1") };

        var result = await new ExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRule(data, serverTasks,
                new EepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle(slugToggles), Substitute.For<Serilog.ILogger>())
            .DetectIncompatibilitiesWithV2Pipeline(task, CancellationToken.None);

        Assert.False(result.IncompatibilityWithV2PipelineFound);
        // GetProcess was never called, so the rule stopped after seeing the previous V2 run,
        // without reading the current process.
        await data.DidNotReceiveWithAnyArgs().GetProcess(default!, default);
    }
}
