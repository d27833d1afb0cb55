/*
 * Answers a FailureGuidanceRequest with a FailureGuidanceReply, either at once or after asking a
 * person through a stored Interruption form. ReceiveAsync replies Fail immediately in two cases:
 * when both ids are missing, or when the deployment's variables leave guided failure off.
 * Otherwise it saves an Interruption whose form holds instructions, notes, one button per
 * supported action and an apply-to-others checkbox, and it returns without replying. The reply is
 * sent later from Receive, when the InterruptionSubmittedEvent arrives. Receive reloads the
 * interruption and reads back the same form elements by the names kept in the constants below.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Guidance;
using Octopus.Platform.Deployment.Messages.Interruptions;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Forms;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model.Forms;
using Octopus.Platform.Variables;
using Pipefish;
using Pipefish.Errors;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.Guidance
{
    [Description("Failure Guidance Request")]
    public class FailureGuidanceOrchestrator : PersistentActor<NoState>,
                                               ICreatedByAsync<FailureGuidanceRequest>,
                                               IReceiveAsync<FailureGuidanceRequest>,
                                               IReceive<InterruptionSubmittedEvent>
    {
        /// <summary>
        /// Form element keys shared by the code that builds the interruption form and the code that
        /// reads the submitted values; changing one side alone breaks the lookup.
        /// </summary>
        const string actionElementName = "Guidance";
        const string applyToOthersElementName = "ApplyToOthers";
        const string notesElementName = "Notes";
        readonly IDocumentStore store;
        readonly IDeploymentManifestLoader manifestLoader;
        readonly ISupervisedActivity supervised;

        public FailureGuidanceOrchestrator(IDocumentStore store, IDeploymentManifestLoader manifestLoader)
        {
            this.store = store;
            this.manifestLoader = manifestLoader;
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public async Task ReceiveAsync(FailureGuidanceRequest message)
        {
            // If we don't get back a message.DeploymentId or message.TaskId, none of the below queries are going to work; no problem, default to not using guided failure since we have no deployment id
            if (message.TaskId == null && message.DeploymentId == null)
            {
                ContinueWithoutUserGuidance();
                return;
            }

            // Exactly one missing id is treated as a malformed request and throws, instead of
            // falling back to Fail as the both-missing case does.
            if (message.TaskId == null)
            {
                throw new ArgumentException("message.TaskId cannot be null");
            }

            if (message.DeploymentId == null)
            {
                throw new ArgumentException("message.DeploymentId cannot be null");
            }

            var deploymentManifest = await manifestLoader.LoadAsync(message.DeploymentId);
            var variables = deploymentManifest.GetVariableDefinitions(null, null);
            // Variables are evaluated before the flag is read; an unset UseGuidedFailure reads as
            // false through the default passed to GetFlag.
            variables.Evaluate();
            var useSelfHealing = variables.GetFlag(SpecialVariables.UseGuidedFailure, false);

            // Complete negatively if the variable set doesn't turn on SelfHealing
            if (!useSelfHealing)
            {
                supervised.Activity.Verbose("Guided Failure is not in use for this deployment; failing.");
                // Here applyToOthers is true, so this Fail answer also covers other failures in
                // the same activity, unlike the fallback in ContinueWithoutUserGuidance, which
                // passes false.
                supervised.Succeed(new FailureGuidanceReply(FailureGuidance.Fail, true));
                return;
            }

            supervised.Activity.Info("Creating an interruption to request failure guidance");

            // Create the Interruption
            using (var session = store.SafeOpenSession())
            {
                var deploymentModel = session.LoadRequired<ServerTask>(message.TaskId);

                var taskDescription = deploymentModel.Description + " requires failure guidance";
                // The interruption records this actor's Id, the request's correlation id and the
                // task id; for a task described "Deploy App" its description reads "Deploy App
                // requires failure guidance".
                var interruption = new Interruption(this.Id.ToString(), taskDescription, message.Logger.CorrelationId, message.TaskId);
                interruption.RelatedDocumentIds.Add(deploymentModel.Id);
                interruption.RelatedDocumentIds.Add(message.DeploymentId);
                interruption.RelatedDocumentIds.Add(deploymentManifest.Deployment.TaskId);
                interruption.RelatedDocumentIds.Add(deploymentManifest.Deployment.ProjectId);
                interruption.RelatedDocumentIds.Add(deploymentManifest.Deployment.EnvironmentId);
                RelatedDocumentReferences.Update(interruption);

                // Elements to ask:
                interruption.Form.AddElement("Instructions", new Paragraph(message.Prompt));
                interruption.Form.AddElement(notesElementName, new TextArea(notesElementName));
                // One button per supported action, ordered by enum value and labelled with the
                // enum name, so Receive can parse the clicked label back; FailureGuidance.Fail
                // becomes a "Fail" button and is parsed back to Fail.
                interruption.Form.AddElement(actionElementName, new SubmitButtonGroup(message.SupportedActions.OrderBy(a => a).Select(a => new Button(a.ToString())).ToList()), required: true);
                // The default is false.ToString(), which is "False"; GetCoercedValue<bool> in
                // Receive reads that back as false when the box is left unticked.
                interruption.Form.AddElement(applyToOthersElementName, new Checkbox("Apply to other failures in the same activity"), defaultValue: false.ToString(), required: true);
                session.Store(interruption);
                // No reply is sent here; the activity stays open until the
                // InterruptionSubmittedEvent for this interruption is received.
                session.SaveChanges();
            }
        }

        public void ContinueWithoutUserGuidance()
        {
            var reply = new FailureGuidanceReply(FailureGuidance.Fail, false);
            supervised.Succeed(reply);
        }

        public void Receive(InterruptionSubmittedEvent message)
        {
            using (var session = store.SafeOpenSession())
            {
                var interruption = session.LoadRequired<Interruption>(message.InterruptionId);
                // The action label is parsed case-insensitively into FailureGuidance; a label
                // matching no enum name makes Enum.Parse throw.
                var pick = (FailureGuidance) Enum.Parse(typeof (FailureGuidance), interruption.Form.GetCoercedValue<string>(actionElementName), true);
                var applyToOthers = interruption.Form.GetCoercedValue<bool>(applyToOthersElementName);
                var notes = interruption.Form.GetCoercedValue<string>(notesElementName);
                supervised.Activity.InfoFormat("Guidance received: {0}{1}", pick, applyToOthers ? " (apply to other failures)" : "");
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    supervised.Activity.InfoFormat("Notes: {0}", notes);
                }

                var reply = new FailureGuidanceReply(pick, applyToOthers);
                supervised.Succeed(reply);
            }
        }
    }
}
