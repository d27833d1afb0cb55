/*
 * Runs a manual deployment step as a persistent actor that pauses the deployment until a person
 * responds. A StartManualActionCommand creates it and builds an interruption form holding the
 * evaluated instructions, a notes box and Proceed/Abort buttons, then stores that form and keeps
 * its id in Data. An InterruptionSubmittedEvent for the same id reloads the form. It then
 * publishes the submitter's details and any notes as output variables, and succeeds or fails the
 * supervised activity depending on the chosen button. The start command must be handled first,
 * because the submit handler relies on the state it saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using NuGet;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Manual;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Messages.Interruptions;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Forms;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Model;
using Octopus.Platform.Model.Forms;
using Octopus.Platform.Variables;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Manual
{
    [Description("Manual Step")]
    public class ManualStepOrchestrator : PersistentActor<ManualStepOrchestrationState>,
        ICreatedByAsync<StartManualActionCommand>,
        IReceiveAsync<StartManualActionCommand>,
        IReceiveAsync<InterruptionSubmittedEvent>
    {
        /// <summary>
        /// These names are used both when building the form and when reading the submitted values,
        /// so changing one side alone breaks the lookup.
        /// </summary>
        const string resultGroupName = "Result";
        const string okButtonName = "Proceed";
        const string cancelButtonName = "Abort";
        const string notesTextAreaName = "Notes";

        readonly IDeploymentManifestLoader manifestLoader;
        readonly IDocumentStore store;
        readonly ISupervisedActivity supervised;

        public ManualStepOrchestrator(IDeploymentManifestLoader manifestLoader, IDocumentStore store)
        {
            if (manifestLoader == null) throw new ArgumentNullException("manifestLoader");
            if (store == null) throw new ArgumentNullException("store");

            this.manifestLoader = manifestLoader;
            this.store = store;

            // The supervised aspect supplies the activity log and the Notify, SucceedWithInfo and
            // Fail calls that report this step's outcome.
            this.supervised = RegisterAspect<SupervisedActivity>();
        }

        public async Task ReceiveAsync(StartManualActionCommand message)
        {
            if (message == null) throw new ArgumentNullException("message");

            // Replaces any earlier state. DeploymentActionId is kept so that the output variables
            // can later be tied to this action.
            Data = new ManualStepOrchestrationState();
            Data.DeploymentActionId = message.DeploymentActionId;

            var manifest = await manifestLoader.LoadAsync(message.DeploymentId);
            var action = manifest.Process.FindAction(message.DeploymentActionId);
            var vars = manifest.GetVariableDefinitions(action, null);
            // Evaluation runs before the instructions are read, so the form shows the evaluated
            // text.
            vars.Evaluate();

            var instructions = vars.Get(SpecialVariables.Action.Manual.Instructions);

            using (var session = store.SafeOpenAsyncSession())
            {
                var interruption = new Interruption(Id.ToString(), action.Name, message.Logger.CorrelationId, manifest.Deployment.TaskId);
                interruption.RelatedDocumentIds.Add(manifest.Deployment.Id);
                interruption.RelatedDocumentIds.Add(manifest.Deployment.TaskId);
                interruption.RelatedDocumentIds.Add(manifest.Deployment.ProjectId);
                interruption.RelatedDocumentIds.Add(manifest.Deployment.EnvironmentId);
                RelatedDocumentReferences.Update(interruption);

                var responsibleTeamIds = vars.GetStrings(SpecialVariables.Action.Manual.ResponsibleTeamIds);

                // With no team ids configured, ResponsibleTeamIds is left empty.
                if (responsibleTeamIds.Any())
                {
                    var teams = await session.LoadAsync<Team>(responsibleTeamIds);
                    // Loading by several ids yields null entries for documents that no longer
                    // exist. For example, if one of two listed teams was deleted, only the other
                    // is kept.
                    var notNull = teams.Where(t => (t != null)).ToArray();

                    // If every listed team is gone, the step would have no owner left, so it falls
                    // back to the administrators team.
                    if (notNull.Length == 0)
                    {
                        supervised.Activity.Warn(
                            "The teams specified as responsible for the manual step no longer exist. This step can only be completed by Octopus Administrators now.");
                        interruption.ResponsibleTeamIds.Add(Team.OctopusAdministratorsTeamId);
                    }
                    else
                    {
                        interruption.ResponsibleTeamIds.AddRange(notNull.Select(t => t.Id));
                    }
                }

                interruption.Form.AddElement("Instructions", new Paragraph(instructions));
                interruption.Form.AddElement(notesTextAreaName, new TextArea(notesTextAreaName));

                interruption.Form.AddElement(resultGroupName, new SubmitButtonGroup(new List<Button> { new Button(okButtonName), new Button(cancelButtonName) }));

                supervised.Activity.Info("Pausing the deployment while manual intervention is requested");
                // Storing and saving happen before the id is recorded, so Data receives the id the
                // session holds for the persisted document.
                await session.StoreAsync(interruption);
                await session.SaveChangesAsync();

                Data.InterruptionId = interruption.Id;
            }
        }

        public async Task ReceiveAsync(InterruptionSubmittedEvent message)
        {
            if (message == null) throw new ArgumentNullException("message");
            // Guards against a submission for some other interruption being applied to this step.
            if (message.InterruptionId != Data.InterruptionId)
                throw new InvalidOperationException("Expected a different interruption result");

            using (var session = store.SafeOpenAsyncSession())
            {
                var interruption = await session.LoadAsync<Interruption>(Data.InterruptionId);

                if (interruption == null)
                    throw new InvalidOperationException("The interruption does not exist");

                // A missing value stays null and counts as no notes below. A non-string value
                // would make this cast throw.
                var notes = (string) interruption.Form.GetCoercedValue(notesTextAreaName);
                var outputVariables = new VariableDictionary();

                // An empty or whitespace user id, or a user that no longer loads, adds no user
                // variables and logs no submitter.
                if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
                {
                    var submittedBy = await session.LoadAsync<User>(interruption.ResponsibleUserId);

                    if (submittedBy != null)
                    {
                        // Falls back to the username when the user has no display name.
                        supervised.Activity.InfoFormat("Submitted by: {0}", submittedBy.DisplayName ?? submittedBy.Username);

                        outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.Id, submittedBy.Id);
                        outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.Username, submittedBy.Username);
                        outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.DisplayName, submittedBy.DisplayName);
                        outputVariables.Add(SpecialVariables.Action.Manual.Output.ResponsibleUser.EmailAddress, submittedBy.EmailAddress);
                    }
                }

                if (!string.IsNullOrWhiteSpace(notes))
                {
                    supervised.Activity.InfoFormat("Notes: {0}", notes);

                    outputVariables.Add(SpecialVariables.Action.Manual.Output.Notes, notes);
                }

                // The event is sent only if something was collected. For example, with an unknown
                // user and blank notes, no event is raised.
                if (outputVariables.Any())
                {
                    supervised.Notify(new OutputVariablesCollectedEvent(Data.DeploymentActionId, outputVariables, null));
                }

                // string.Equals(object) is true only for a string equal to "Proceed". "Abort",
                // null or any other value takes the failure branch.
                if (okButtonName.Equals(interruption.Form.GetCoercedValue(resultGroupName)))
                {
                    supervised.SucceedWithInfo("Manual step completed");
                }
                else
                {
                    supervised.Fail("The user did not complete the manual step");
                    return;
                }
            }
        }
    }
}
