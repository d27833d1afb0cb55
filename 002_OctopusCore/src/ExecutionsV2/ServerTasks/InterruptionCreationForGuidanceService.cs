/*
 * Raises a guided-failure interruption on a server task so that a user can choose how to continue
 * after a step fails. The flag-based overload builds the instruction text and the allowed outcomes
 * from three booleans, then delegates to the main overload. The main overload loads the task,
 * titles the interruption from its description, sets up the guidance form and links the task, its
 * tenant and the caller's ids. Task arguments then decide the branch. With a deployment id, the
 * deployment is loaded, the interruption stored and a deployment event raised. With a runbook run
 * id, the same is done for the runbook run. Otherwise the interruption is only stored.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.DomainEvents;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;
using BuiltInTasks = Octopus.Core.Resources.BuiltInTasks;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.ServerTasks;

public class InterruptionCreationForGuidanceService
{
    readonly IDocumentStore<ServerTask, string> serverTaskStore;
    readonly IDocumentStore<Deployment, DeploymentId> deploymentStore;
    readonly IDocumentStore<RunbookRun, string> runbookRunStore;
    readonly IDocumentStore<Interruption, string> interruptionStore;
    readonly IMediator mediator;
    readonly ILogger logger;

    public InterruptionCreationForGuidanceService(
        IDocumentStore<ServerTask, string> serverTaskStore,
        IDocumentStore<Deployment, DeploymentId> deploymentStore,
        IDocumentStore<RunbookRun, string> runbookRunStore,
        IDocumentStore<Interruption, string> interruptionStore,
        IMediator mediator,
        ILogger logger)
    {
        this.serverTaskStore = serverTaskStore;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.interruptionStore = interruptionStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the id of the stored interruption. The caller supplies the instructions and the
    /// outcomes, so no defaults are applied here.
    /// </summary>
    public async Task<string> RaiseInterruption(
        ServerTaskId serverTaskId,
        ExternalInterruptionId? externalInterruptionId,
        IEnumerable<string> relatedDocumentIds,
        string actionName,
        string instructions,
        IEnumerable<GuidanceOutcome> allowedOutcomes,
        CorrelationId taskLogCorrelationId,
        CancellationToken cancellationToken)
    {
        var task = await serverTaskStore.GetAsync(serverTaskId.Value, cancellationToken);

        // A task described as "Deploy to Test" gives the title "Deploy to Test requires failure
        // guidance".
        string title = task.Description + " requires failure guidance";
        var interruptionId = await interruptionStore.AllocateId(cancellationToken);
        var interruption = new Interruption(task.SpaceId, interruptionId, title, InterruptionType.Guidance,
            taskLogCorrelationId.Value,
            serverTaskId.Value,
            false, externalInterruptionId);

        interruption.SetupGuidedFailureInterruptionForm(actionName, instructions, allowedOutcomes);

        // The task id comes first, then the tenant if the task has one, then whatever ids the
        // caller passed.
        interruption.RelatedDocumentIds.Add(task.Id);
        if (task.TenantId != null)
        {
            interruption.RelatedDocumentIds.Add(task.TenantId.Value);
        }

        interruption.RelatedDocumentIds.AddRange(relatedDocumentIds);

        interruption.DenormalizeSpecialRelatedDocumentReferences();

        logger.Verbose("Creating interruption for Server Task {TaskId}", interruption.TaskId);

        // The deployment argument is checked before the runbook run argument, so a task carrying
        // both is treated as a deployment. A key that is present but holds null counts as absent.
        if (task.Arguments.TryGetValue(BuiltInTasks.Deploy.Arguments.DeploymentId, out var deploymentIdAsString) && deploymentIdAsString != null)
        {
            // The JSON token is read as a string. The null-forgiving operators assume the argument
            // holds a non-null string.
            var deploymentId = deploymentIdAsString!.Value<string>()!;
            var deployment = await deploymentStore.GetAsync(deploymentId.ToDeploymentId(), cancellationToken);
            await interruptionStore.Add(interruption, cancellationToken);
            await mediator.RaiseDeploymentEvent(DeploymentEventType.GuidedFailureInterruptionRaised, deployment.Id, taskLogCorrelationId, cancellationToken);
        }
        else if (task.Arguments.TryGetValue(BuiltInTasks.RunbookRun.Arguments.RunbookRunId, out var runbookRunIdAsString) && runbookRunIdAsString != null)
        {
            var runbookRunId = runbookRunIdAsString!.Value<string>()!;
            var runbookRun = await runbookRunStore.GetAsync(runbookRunId, cancellationToken);
            await interruptionStore.Add(interruption, cancellationToken);
            await mediator.RaiseRunbookRunEvent(RunbookRunEventType.RunbookRunGuidedFailureInterruptionRaised, runbookRun, taskLogCorrelationId, cancellationToken);
        }
        else
        {
            // Stored only after the deployment or runbook run is loaded and before its event is
            // raised, so a failure while loading leaves no interruption behind.
            await interruptionStore.Add(interruption, cancellationToken);
        }

        return interruption.Id;
    }

    /// <summary>
    /// Convenience overload: the instructions and the outcome list come from the flags, and all
    /// other arguments pass through unchanged.
    /// </summary>
    public async Task<string> RaiseInterruption(
        ServerTaskId serverTaskId,
        ExternalInterruptionId? externalInterruptionId,
        IEnumerable<string> relatedDocumentIds,
        bool wasLastAttempt,
        string actionName,
        bool addExcludeOption,
        bool isRequired,
        CorrelationId taskLogCorrelationId, CancellationToken cancellationToken)
    {
        var instructions = GetInstructions(wasLastAttempt, actionName, isRequired);
        var allowedOutcomes = GetAllowedGuidanceOutcomes(wasLastAttempt, addExcludeOption, isRequired);

        return await RaiseInterruption(serverTaskId,
            externalInterruptionId,
            relatedDocumentIds,
            actionName,
            instructions,
            allowedOutcomes,
            taskLogCorrelationId,
            cancellationToken);
    }

    /// <summary>
    /// With actionName "Run script", wasLastAttempt true and isRequired true, the text is "'Run
    /// script' in the current task failed and the retry limit has been reached. What would you like
    /// to do? This action can not be skipped."
    /// </summary>
    static string GetInstructions(bool wasLastAttempt, string actionName, bool isRequired)
    {
        var instructions = wasLastAttempt
            ? $"'{actionName}' in the current task failed and the retry limit has been reached. What would you like to do?"
            : $"'{actionName}' in the current task failed. What would you like to do?";
        if (isRequired)
        {
            instructions += " This action can not be skipped.";
        }

        return instructions;
    }

    /// <summary>
    /// Abort is always offered and always listed first. Retry is added only when retries remain.
    /// Ignore and Exclude are added only when the action is not required, and Exclude also needs
    /// addExcludeOption. For example, a non-final attempt of an optional action with exclude
    /// enabled gives Abort, Retry, Ignore, Exclude. A final attempt of a required action gives only
    /// Abort.
    /// </summary>
    static IEnumerable<GuidanceOutcome> GetAllowedGuidanceOutcomes(
        bool wasLastAttempt,
        bool addExcludeOption,
        bool isRequired)
    {
        List<GuidanceOutcome> outcomes = [GuidanceOutcome.Abort];
        if (!wasLastAttempt)
        {
            outcomes.Add(GuidanceOutcome.Retry);
        }

        if (!isRequired)
        {
            outcomes.Add(GuidanceOutcome.Ignore);
        }

        if (addExcludeOption && !isRequired)
        {
            outcomes.Add(GuidanceOutcome.Exclude);
        }

        return outcomes;
    }
}
