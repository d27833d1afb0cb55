/*
 * Handles a manual intervention step by storing an Interruption document for the current task and
 * then acting on the answer given to it. The interruption links to the deployment or runbook run
 * and its task, project, environment and tenant, and takes its responsible teams, instructions and
 * concurrency flag from the action's variables. The server-level Execute stores the interruption,
 * records its id in Action.Context and pauses the task, and ShouldResume and Resume pick it up
 * from that key when the task runs again. The target-level Execute instead polls the interruption
 * until it stops pending and completes straight away. Completion loads the answer and the
 * responsible user, stores output variables, then throws unless the result was Proceed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Diagnostics;
using Octopus.Core.DomainEvents;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual
{
    public class ManualActionHandler : IServerActionHandler, IServerResumeActionHandler, ITargetActionHandler
    {
        /// <summary>
        /// The form's result group and the value in it that counts as approval;
        /// WasInterruptionApproved compares the coerced value of "Result" with "Proceed".
        /// </summary>
        internal const string ResultGroupName = "Result";
        internal const string OkButtonName = "Proceed";

        /// <summary>
        /// Context key holding the interruption id; its presence is the whole test in ShouldResume,
        /// and Resume reads it back, so it must be written before the task pauses.
        /// </summary>
        public const string InterruptionIdKey = "InterruptionId";
        private readonly ITaskContext task;
        private readonly ISleep sleep;
        /// <summary>
        /// Resolved only when an interruption is created, where it supplies the space id.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IIdAllocator idAllocator;

        public ManualActionHandler(ITaskContext task,
            ISleep sleep,
            Lazy<ISpecificSpacePartition> spacePartition,
            TagTesterFactory tagTesterFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IIdAllocator idAllocator)
        {
            this.task = task;
            this.sleep = sleep;
            this.spacePartition = spacePartition;
            this.tagTesterFactory = tagTesterFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.idAllocator = idAllocator;
        }

        /// <summary>
        /// Does not wait for an answer: the interruption and its context key are stored first, then
        /// the task pauses, and completion happens later in Resume.
        /// </summary>
        public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Info("Pausing the deployment while manual intervention is requested");
            await CreateInterruption(command, taskLog, cancellationToken);
            task.Pause();
        }

        /// <summary>
        /// Waits inside this call instead of pausing the task, so the target step finishes, or
        /// throws on rejection, before returning.
        /// </summary>
        public async Task Execute(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Info("Pausing the deployment while manual intervention is requested");
            var interruptionId = await CreateInterruption(command, taskLog, cancellationToken, deploymentTarget);
            await PollUntilComplete(interruptionId, cancellationToken);
            await Complete(command, interruptionId, taskLog, cancellationToken);
        }

        /// <summary>
        /// Returns the new interruption id and also stores it under InterruptionIdKey; variables
        /// are evaluated against the target only when one is passed.
        /// </summary>
        async Task<string> CreateInterruption(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken, ExecutionsDeploymentTarget deploymentTarget = null)
        {
            var variables = command.EvaluateVariables(tagTesterFactory, deploymentTarget);
            var spaceId = spacePartition.Value.GetSpaceId<Interruption>();
            var id = await idAllocator.AllocateIdAsync<Interruption, string>(cancellationToken);
            var interruption = new Interruption(spaceId,
                id,
                command.Action.Name,
                InterruptionType.ManualIntervention,
                taskLog.CorrelationId,
                task.TaskId,
                variables.GetFlag(SpecialVariables.Action.Manual.BlockConcurrentDeployments),
                null);

            // The id is read through dynamic dispatch, so the member is bound at run time on
            // whatever object Deployment holds; tenant id is added only when present.
            interruption.RelatedDocumentIds.Add(((dynamic)command.Deployment).Id.ToString());
            interruption.RelatedDocumentIds.Add(command.Deployment.TaskId);
            interruption.RelatedDocumentIds.Add(command.Deployment.ProjectId.Value);
            interruption.RelatedDocumentIds.Add(command.Deployment.EnvironmentId.Value);
            if (command.Deployment.TenantId != null)
                interruption.RelatedDocumentIds.Add(command.Deployment.TenantId.Value);

            // Every value of the responsible teams variable becomes a team id, and
            // EnsureTeamsExist filters these against stored teams below.
            var teamIds = variables.GetStrings(SpecialVariables.Action.Manual.ResponsibleTeamIds)
                .Select(x => x.ToTeamId())
                .ToList();

            interruption.DenormalizeSpecialRelatedDocumentReferences();
            interruption.ResponsibleTeamIds.AddRange(await EnsureTeamsExist(teamIds, taskLog, cancellationToken));

            // Missing instructions become an empty string, so the form is always set up.
            interruption.SetupManualInterventionInterruptionForm(
                variables.Get(SpecialVariables.Action.Manual.Instructions) ?? string.Empty);

            // The interruption is stored and the deployment or runbook event is raised inside one
            // unit of work. A deployment raises Updated, while a runbook run raises ManualInterventionInterruptionRaised.
            await unitOfWorkExecutor.Execute<ILogger, IDocumentStore<Interruption, string>, IMediator>(async (logger, interruptionDocumentStore, mediator, ct) =>
            {
                logger.Verbose("Creating interruption for Server Task {TaskId}", interruption.TaskId);
                await interruptionDocumentStore.Add(interruption, ct);
                await command.Deployment.Switch(
                    async (d, ct2) =>
                        await mediator.RaiseDeploymentEvent(DeploymentEventType.Updated, d.Id.ToDeploymentId(), taskLog.CorrelationId.ToCorrelationId(), ct2),
                    async (r, ct2) =>
                        await RaiseRunbookRunEvent(mediator, RunbookRunEventType.RunbookRunManualInterventionInterruptionRaised, r, taskLog, ct2),
                    cancellationToken);
            }, cancellationToken, "CreateInterruption");

            // The assignment yields the id, so the same value is both returned and kept in the
            // context for ShouldResume and Resume.
            return command.Action.Context[InterruptionIdKey] = interruption.Id;
        }

        /// <summary>
        /// Builds a V2 runbook run event from the run's space, project, owner, id, environment and
        /// tenant plus the log's correlation id, then publishes it through the mediator.
        /// </summary>
        static async Task RaiseRunbookRunEvent(IMediator mediator, RunbookRunEventType eventType, IExecution runbookRun, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var eventV2 = new RunbookRunEventV2(runbookRun.SpaceId,
                runbookRun.ProjectId,
                runbookRun.ExecutionOwnerId.ToRunbookRunOwnerId(),
                runbookRun.Id.ToRunbookRunId().ToRunbookRunId(),
                runbookRun.EnvironmentId,
                taskLog.CorrelationId.ToCorrelationId(),
                eventType)
            {
                TenantId = runbookRun.TenantId
            };
            await mediator.Publish(eventV2, cancellationToken);
        }

        /// <summary>
        /// Loads the requested teams and keeps only those found, e.g. Teams-1 and Teams-2 requested
        /// with only Teams-1 stored gives Teams-1. With none requested it returns empty; with some
        /// requested but none found it warns and falls back to the administrators team so someone
        /// can still answer.
        /// </summary>
        async Task<IEnumerable<TeamId>> EnsureTeamsExist(ICollection<TeamId> teamIds, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var teams =
                await unitOfWorkExecutor.Execute<IDocumentStore<Team, string>, IReadOnlyList<Team>>(
                    async (teamDocumentStore, ct) =>
                        await teamDocumentStore.GetManyAsync(teamIds.Select(x => x.Value).ToList(), QueryOptions.Default, ct),
                    cancellationToken, "EnsureTeamsExist");

            if (teams.Any())
            {
                return teams.Select(t => t.Id.ToTeamId()).ToArray();
            }

            // Reached only when no team was found; a count of zero means none were asked for,
            // which is not treated as a missing team.
            if (teamIds.Count <= 0)
            {
                return Array.Empty<TeamId>();
            }

            taskLog.Warn("The teams specified as responsible for the manual step no longer exist. This step can only be completed by Octopus Administrators now.");
            return [Team.OctopusAdministratorsTeamId.ToTeamId()];
        }

        /// <summary>
        /// Sleeps before each read, so the first check comes two seconds after creation; the loop
        /// ends only when IsPending is false, and cancellation is observed through the token on the
        /// sleep and the read.
        /// </summary>
        private async Task PollUntilComplete(string interruptionId, CancellationToken cancellationToken)
        {
            while (true)
            {
                await sleep.ForAsync(TimeSpan.FromSeconds(2), cancellationToken);

                var interruption = await unitOfWorkExecutor.Execute<IDocumentStore<Interruption, string>, Interruption>(async (interruptionDocumentStore, ct) =>
                {
                    return await interruptionDocumentStore.GetAsync(interruptionId, ct);
                }, cancellationToken, "PollUntilComplete");
                if (interruption.IsPending)
                {
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// True only when an interruption id was already stored for this action, meaning Execute
        /// ran and the task paused on it.
        /// </summary>
        public async Task<bool> ShouldResume(ActionCommand command, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return command.Action.Context.ContainsKey(InterruptionIdKey);
        }

        /// <summary>
        /// Completes with the id saved by the earlier Execute; no new interruption is created on
        /// resume.
        /// </summary>
        public async Task Resume(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var interruptionId = command.Action.Context[InterruptionIdKey];
            await Complete(command, interruptionId, taskLog, cancellationToken);
        }

        /// <summary>
        /// Reads the interruption and its responsible user in one unit of work; the user lookup is
        /// skipped when ResponsibleUserId is blank, leaving user null.
        /// </summary>
        async Task Complete(ActionCommand command, string interruptionId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Verbose("Resuming after completion");

            var (interruption, user) = await unitOfWorkExecutor.Execute<IDocumentStore<Interruption, string>, IDocumentStore<User, UserId>, (Interruption, User?)>(async (interruptionDocumentStore, userDocumentStore, ct) =>
            {
                var i = await interruptionDocumentStore.GetAsync(interruptionId, ct);

                User? u = null;
                if(!string.IsNullOrWhiteSpace(i.ResponsibleUserId))
                {
                    u = await userDocumentStore.GetAsync(i.ResponsibleUserId.ToUserId(), ct);
                }
                return (i, u);
            }, cancellationToken, "Complete");

            var outputVariables = GatherOutputVariablesFromResponse(user, interruption, taskLog);
            // A failure to store output variables is thrown before the approval check, so it takes
            // precedence over an abort.
            if (outputVariables.Any())
            {
                var exception = command.StoreOutputVariables(outputVariables, tagTesterFactory, taskLog);
                if (exception != null)
                    throw exception;
            }

            // Runs after the outputs are stored, so a rejected step still records Approved as
            // False and the responder's details.
            ThrowOnUserAbort(interruption);
        }

        /// <summary>
        /// Builds the step's outputs: responder id, username, display name and email when a user is
        /// known, notes when non-blank, and always the Approved flag.
        /// </summary>
        ICollection<OutputVariable> GatherOutputVariablesFromResponse(User? user, Interruption interruption, ITaskLog taskLog)
        {
            var variables = new OutputVariableCollection();

            if (user is not null)
            {
                // Falls back to the username when the display name is blank; the completion time
                // uses the round-trip "O" format.
                taskLog.Info($"Submitted by: {(!string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : user.Username)} at {interruption.Completed:O}");
                variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.Id, user.Id.Value));
                variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.Username, user.Username));
                variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.DisplayName, user.DisplayName));
                variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.EmailAddress, user.EmailAddress));
            }

            // A missing Notes value becomes empty, and notes that are empty or whitespace are
            // neither logged nor stored.
            var notes = (interruption.Form.GetCoercedValue("Notes") ?? string.Empty).ToString();
            if (!string.IsNullOrWhiteSpace(notes))
            {
                taskLog.Info("Notes: " + notes);
                variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.Notes, notes));
            }

            var approved = WasInterruptionApproved(interruption);
            // Stored as the text of a boolean, "True" or "False".
            variables.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.Approved, approved.ToString()));

            return variables;
        }

        /// <summary>
        /// Throws ManualActionAbortedException for any result other than Proceed, including no
        /// result at all.
        /// </summary>
        private static void ThrowOnUserAbort(Interruption interruption)
        {
            if (!WasInterruptionApproved(interruption))
            {
                throw new ManualActionAbortedException("The user did not complete the manual step");
            }
        }

        /// <summary>
        /// Compares the string constant with the form value as an object, so only an exact,
        /// case-sensitive "Proceed" string approves; null or any other value such as "Abort" gives
        /// false.
        /// </summary>
        static bool WasInterruptionApproved(Interruption interruption) =>
            OkButtonName.Equals(interruption.Form.GetCoercedValue(ResultGroupName));
    }
}
