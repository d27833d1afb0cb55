/*
 * Runs a script on one machine and then, if the script produced artifacts, collects them. The
 * start command loads the machine and stores its Squid and the related document ids in Data. It
 * then dispatches the script command addressed to that machine and tracks the command's id. The
 * script-run event either finishes the run or dispatches artifact collection built from Data; the
 * collected event finishes it. Data must therefore be set by the command before either event is
 * handled.
 */
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Collect;
using Octopus.Platform.Deployment.Messages.Deploy.Script;
using Octopus.Platform.Deployment.Messages.RunScript;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Pipefish;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.RunScript
{
    [Description("Tentacle Script Run")]
    public class RunScriptOnTentacleOrchestrator :
        PersistentActor<RunScriptOnTentacleOrchestrationData>,
        ICreatedBy<RunScriptOnTentacleCommand>,
        IReceive<RunScriptOnTentacleCommand>,
        IReceive<TentacleScriptRunEvent>,
        IReceive<ArtifactsCollectedEvent>
    {
        readonly IDocumentStore store;
        const string RunScript = "Run Script on Tentacle";
        const string CollectArtifacts = "Collect Artifacts";
        readonly ISupervisedActivity supervised;

        public RunScriptOnTentacleOrchestrator(IDocumentStore store)
        {
            this.store = store;

            // No completion callbacks are configured here; each step's outcome is handled by the
            // matching Receive method instead.
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(RunScriptOnTentacleCommand message)
        {
            // Replaces any previous Data; the later event handlers depend on these values being
            // stored.
            Data = new RunScriptOnTentacleOrchestrationData
            {
                RelatedDocumentIds = message.RelatedDocumentIds
            };

            using (var session = store.SafeOpenSession())
            {
                var machine = session.LoadRequired<Machine>(message.MachineId);
                // Saved so the artifact-collection step can target the same machine without
                // reloading it.
                Data.MachineSquid = machine.Squid;
                supervised.Activity.InfoFormat("Running script on \"{0}\"", machine.Name);

                var scriptRunCommand = new TentacleRunScriptCommand(
                    supervised.Activity.CreateChild("Tentacle script execution"),
                    message.ScriptBody,
                    message.Variables
                );

                // Dispatched to the machine's Squid as the address, and the returned id is tracked
                // under the RunScript operation.
                supervised.BeginOperation(RunScript,
                    Dispatch(machine.Squid, scriptRunCommand).Id);
            }
        }

        public void Receive(TentacleScriptRunEvent message)
        {
            supervised.Activity.Trace("Script run on machine complete, checking whether artifacts need to be collected...");

            // When no artifacts were created, the run finishes here and the collection step is
            // skipped.
            if (!message.CreatedArtifacts.Any())
            {
                supervised.SucceedWithInfo("Script run completed successfully.");
                return;
            }

            var artifactCollectionLogger = supervised.Activity.CreateChild("Collect artifacts created on tentacle");
            // Built from the ids stored by the command handler, because this event does not carry
            // them.
            var startArtifactCollectionCommand = new StartArtifactCollectionCommand(
                artifactCollectionLogger,
                Data.RelatedDocumentIds,
                Data.MachineSquid,
                message.CreatedArtifacts);

            supervised.BeginOperation(CollectArtifacts,
                Dispatch(startArtifactCollectionCommand).Id);
        }

        public void Receive(ArtifactsCollectedEvent message)
        {
            // Final step: reached only after artifact collection was dispatched.
            supervised.SucceedWithInfo("Artifacts collected, script run completed successfully.");
        }
    }
}
