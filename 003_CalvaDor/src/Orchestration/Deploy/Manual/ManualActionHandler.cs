/*
 * Pauses a deployment step until a person answers a form, then turns the answer into output
 * variables or a failure. On the server path, Execute stores an Interruption and pauses the task,
 * and Resume later completes it using the interruption id saved in the action context. On the
 * machine path, Execute stores the interruption, polls the store every two seconds until it is no
 * longer pending, and then completes within the same call. Complete reads the interruption and any
 * responsible user, records the user and the notes as output variables, and throws unless the
 * Proceed button was chosen. ManualDeploymentActionDefinition ties the manual action type to this
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Forms;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Time;

namespace CalvaDor.Orchestration.Deploy.Manual
{
    public class ManualActionHandler : IServerActionHandler, IServerResumeActionHandler, IWorkerActionHandler
    {
        /// <summary>
        /// These names are used both to build the form and to read the submitted values back, so a
        /// change here must keep both sides matching.
        /// </summary>
        const string ResultGroupName = "Result";
        const string OkButtonName = "Proceed";
        const string CancelButtonName = "Abort";
        const string NotesTextAreaName = "Notes";

        readonly ITaskContext task;
        readonly IRelationalStore relationalStore;
        readonly ISleep sleep;
        readonly IDomainEventService eventService;
        readonly ILogWithContext log = Log.Octopus();

        public ManualActionHandler(ITaskContext task, IRelationalStore relationalStore, ISleep sleep, IDomainEventService eventService)
        {
            this.task = task;
            this.relationalStore = relationalStore;
            this.sleep = sleep;
            this.eventService = eventService;
        }

        /// <summary>
        /// Server path: nothing waits here, because the task is paused and Resume picks the step up
        /// once someone responds.
        /// </summary>
        public void Execute(ActionCommand command)
        {
            log.Info("Pausing the deployment while manual intervention is requested");
            CreateInterruption(command);
            task.Pause();
        }

        /// <summary>
        /// Machine path: unlike the server path, this call blocks in PollUntilComplete and then
        /// completes the step itself instead of pausing the task.
        /// </summary>
        public void Execute(ActionCommand command, Machine machine)
        {
            log.Info("Pausing the deployment while manual intervention is requested");
            string interruptionId = CreateInterruption(command, machine);
            PollUntilComplete(interruptionId);
            Complete(command, interruptionId);
        }

        /// <summary>
        /// The machine is null on the server path and is passed on to variable evaluation. The
        /// returned id is also written into the action context for Resume.
        /// </summary>
        string CreateInterruption(ActionCommand command, Machine machine = null)
        {
            var evaluated = command.EvaluateVariables(machine);

            // Note that we cannot add a child task here because this interruption is used on machines executing non-queued steps
            // so the task would never be picked up.
            var interruption = new Interruption(command.Action.Name, log.CurrentContext.CorrelationId, task.TaskId, command.Action.ActionId);
            interruption.RelatedDocumentIds.Add(command.Deployment.Id);
            interruption.RelatedDocumentIds.Add(command.Deployment.TaskId);
            interruption.RelatedDocumentIds.Add(command.Deployment.ProjectId);
            interruption.RelatedDocumentIds.Add(command.Deployment.EnvironmentId);
            // A deployment only has a tenant sometimes, so the tenant id is added only when it is
            // set.
            if (command.Deployment.TenantId != null)
            {
                interruption.RelatedDocumentIds.Add(command.Deployment.TenantId);
            }
            
            RelatedDocumentReferences.DenormalizeSpecialRelatedDocumentReferences(interruption);

            // The team ids come from the evaluated variables and are checked against the store, so
            // teams that have been deleted do not end up as the only responders.
            interruption.ResponsibleTeamIds.AddRange(EnsureTeamsExist(evaluated.GetStrings(SpecialVariables.Action.Manual.ResponsibleTeamIds)));
            interruption.Form.AddElement("Instructions", new Paragraph(evaluated.Get(SpecialVariables.Action.Manual.Instructions)));
            interruption.Form.AddElement(NotesTextAreaName, new TextArea(NotesTextAreaName));
            interruption.Form.AddElement(ResultGroupName, new SubmitButtonGroup(new List<Button>
            {
                new Button(OkButtonName), 
                new Button(CancelButtonName, CancelButtonName, true)
            }));

            string interruptionId;
            // The task's pending flag and the new interruption are written in one transaction, so
            // they are committed together.
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Low, $"{nameof(ManualActionHandler)}.{nameof(CreateInterruption)}"))
            {
                var serverTask = transaction.Load<ServerTask>(task.TaskId);
                serverTask.HasPendingInterruptions = true;
                transaction.Update(serverTask);

                transaction.Insert(interruption);
                transaction.Commit();

                // The paused event is raised only after the commit succeeds.
                eventService.RaiseDeploymentEvent(DeploymentEventType.Paused, command.Deployment);

                command.Action.Context["InterruptionId"] = interruptionId = interruption.Id;
            }
            return interruptionId;
        }

        /// <summary>
        /// If any listed team loads, only the ids of the loaded teams are returned, e.g.
        /// ["Teams-1","Teams-9"] where only Teams-1 exists gives ["Teams-1"]. An empty list gives
        /// an empty result, and a non-empty list where no team loads falls back to the
        /// administrators team.
        /// </summary>
        IEnumerable<string> EnsureTeamsExist(ICollection<string> teamIds)
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Low, $"{nameof(ManualActionHandler)}.{nameof(EnsureTeamsExist)}"))
            {
                var teams = transaction.Load<Team>(teamIds);
                if (teams.Length != 0)
                {
                    return teams.Select(t => t.Id).ToArray();
                }
                if (teamIds.Count <= 0)
                {
                    return new string[0];
                }
                log.Warn("The teams specified as responsible for the manual step no longer exist. This step can only be completed by Octopus Administrators now.");
                return new[] { Team.OctopusAdministratorsTeamId };
            }
        }

        /// <summary>
        /// There is no timeout: the loop sleeps before each check and ends only once the
        /// interruption stops being pending. Each check opens its own short transaction, so no
        /// transaction stays open while sleeping.
        /// </summary>
        void PollUntilComplete(string interruptionId)
        {
            while (true)
            {
                sleep.For(2000);
                bool stillRequired;
                using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Low, $"{nameof(ManualActionHandler)}.{nameof(PollUntilComplete)}"))
                {
                    var interruption = transaction.LoadRequired<Interruption>(interruptionId);
                    stillRequired = interruption.IsPending;
                }

                if (!stillRequired) break; //The user has responded and the deployment can proceed
            }
        }

        /// <summary>
        /// Reads the id that CreateInterruption stored in the action context before the task was
        /// paused.
        /// </summary>
        public void Resume(ActionCommand command)
        {
            var interruptionId = command.Action.Context["InterruptionId"];
            Complete(command, interruptionId);
        }

        void Complete(ActionCommand command, string interruptionId)
        {
            log.Verbose("Resuming after completion");
            Interruption interruption;
            // Stays null when the interruption has no responsible user id, and in that case no
            // user output variables are produced.
            User user = null;
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Low, $"{nameof(ManualActionHandler)}.{nameof(Complete)}"))
            {
                interruption = transaction.LoadRequired<Interruption>(interruptionId);

                if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
                {
                    user = transaction.LoadRequired<User>(interruption.ResponsibleUserId);
                }
            }

            var outputVariables = GatherOutputVariablesFromResponse(user, interruption);

            // Output variables are stored only when at least one was gathered.
            if (outputVariables.Any())
            {
                command.StoreOutputVariables(outputVariables);
            }

            // The abort check runs after the output variables are stored, so the user and the
            // notes are still recorded when the step is aborted.
            ThrowOnUserAbort(interruption);
        }

        Dictionary<string, string> GatherOutputVariablesFromResponse(User user, Interruption interruption)
        {
            var outputVariables = new Dictionary<string, string>();

            if (user != null)
            {
                // The log line falls back to the username, but the DisplayName output variable
                // keeps the raw value, which may be null.
                log.Info(string.Format("Submitted by: {0}", user.DisplayName ?? user.Username));
                outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.Id, user.Id);
                outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.Username, user.Username);
                outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.DisplayName, user.DisplayName);
                outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.EmailAddress, user.EmailAddress);
            }

            // A missing notes value becomes an empty string, and notes that are only whitespace
            // are neither logged nor stored.
            var notes = (interruption.Form.GetCoercedValue(NotesTextAreaName) ?? string.Empty).ToString();
            if (!string.IsNullOrWhiteSpace(notes))
            {
                log.Info($"Notes: {notes}");
                outputVariables.Add(SpecialVariables.Action.Manual.Output.Notes, notes);
            }

            return outputVariables;
        }

        static void ThrowOnUserAbort(Interruption interruption)
        {
            // Only a value equal to "Proceed" passes. Abort, an empty value or any other value
            // throws, which fails the step.
            if (!OkButtonName.Equals(interruption.Form.GetCoercedValue(ResultGroupName)))
                throw new ActivityFailedException("The user did not complete the manual step");
        }
    }

    public class ManualDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType { get { return SpecialVariables.Action.Manual.ActionTypeName; } }

        /// <summary>
        /// The step does not pick machines itself.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        { return MachineSelection.Unspecified; }

        public Type ActionHandlerType { get { return typeof(ManualActionHandler); } }

        public bool OverrideMachineForChildActions { get { return true; } }

        public string Name { get { return "Manual intervention required"; } }

        public string Description { get { return "Pauses deployment for human intervention, often used for approval workflow."; } }

        public bool IsUserFacing { get { return true; } }

        /// <summary>
        /// Left null. The handler implements both the server and the worker interfaces, so either
        /// path can run it.
        /// </summary>
        public bool? IsServerSide { get { return null; } }
    }
}
