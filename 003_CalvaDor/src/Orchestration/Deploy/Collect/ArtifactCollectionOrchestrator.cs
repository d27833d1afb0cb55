/*
 * Persistent actor that copies a list of artifacts from a remote Tentacle into artifact storage,
 * one at a time. The start command fills Data with the queue, RemoteSquid, logger and related
 * document ids. CollectNextArtifact pops the head, dispatches a SendFileCommand and opens a
 * supervised operation for that request. A FileSentEvent stores the received local file and
 * deletes it. When the operation completes, ArtifactCollected clears the current item and loops,
 * and an empty queue ends the activity with ArtifactsCollectedEvent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Collect;
using Octopus.Platform.Deployment.Messages.Deploy.Package;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Messages.FileTransfer;
using Octopus.Platform.Deployment.Messages.Tentacle;
using Octopus.Platform.Deployment.Messages.TentaclePackageComplianceCheck;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Deployment;
using Octopus.Platform.Documents.Model.Packages;
using Octopus.Platform.Documents.Model.Tentacles;
using Octopus.Platform.Documents.Query;
using Octopus.Platform.Headspring;
using Octopus.Platform.Messages.Packages;
using Octopus.Platform.Model;
using Octopus.Platform.Model.Packages;
using Octopus.Platform.Variables;
using Octopus.Platform.Variables.Configuration;
using Octopus.Platform.Util;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Collect
{
    [System.ComponentModel.Description("Artifact Collection")]
    public class ArtifactCollectionOrchestrator : 
        PersistentActor<ArtifactCollectionState>, 
        ICreatedByAsync<StartArtifactCollectionCommand>, 
        IReceiveAsync<StartArtifactCollectionCommand>,
        IReceiveAsync<FileSentEvent>
    {
        /// <summary>
        /// The registration in the constructor and BeginOperation must use this same name, or
        /// completions are not routed to ArtifactCollected.
        /// </summary>
        private const string CollectArtifact = "Collect Artifact";

        private readonly IArtifactStorage artifactStorage;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ISupervisedActivity supervised;

        public ArtifactCollectionOrchestrator(IArtifactStorage artifactStorage, IOctopusFileSystem fileSystem)
        {
            this.artifactStorage = artifactStorage;
            this.fileSystem = fileSystem;

            // Completion of the named operation calls ArtifactCollected, which drives the loop to
            // the next artifact.
            supervised = RegisterAspect(new SupervisedActivity(config => config.Operation(CollectArtifact).OnCompletion(ArtifactCollected)));
        }

        public async Task ReceiveAsync(StartArtifactCollectionCommand message)
        {
            Data = new ArtifactCollectionState
                       {
                           RemainingArtifacts = message.Artifacts.ToList(),
                           RemoteSquid = message.RemoteSquid,
                           Logger = message.Logger,
                           RelatedDocumentIds = message.RelatedDocumentIds,
                       };

            // With an empty artifact list this succeeds at once without dispatching anything.
            CollectNextArtifact();
        }

        void CollectNextArtifact()
        {
            if (!Data.RemainingArtifacts.Any())
            {
                supervised.Activity.Verbose("All artifacts collected");
                supervised.Succeed(new ArtifactsCollectedEvent());
                return;
            }

            // The head is removed by rebuilding the list, e.g. [a,b,c] gives current a and
            // remaining [b,c]. The persisted state then shows what is left.
            Data.CurrentCollection = Data.RemainingArtifacts.First();
            Data.RemainingArtifacts = Data.RemainingArtifacts.Skip(1).ToList();

            supervised.Activity.InfoFormat("Collecting remote file {0}...", Data.CurrentCollection.OriginalFilename);

            var request = Dispatch(Data.RemoteSquid, new SendFileCommand(Data.Logger, Data.CurrentCollection.Path, Space.Name));

            // Ties the operation to the request id so the completion of that request reaches
            // ArtifactCollected.
            supervised.BeginOperation(CollectArtifact, request.Id);
        }

        public async Task ReceiveAsync(FileSentEvent message)
        {
            supervised.Activity.InfoFormat("Storing artifact {0}...", Data.CurrentCollection.OriginalFilename);

            // The stream is disposed at the end of the using block, before DeleteFile runs, so the
            // file is no longer open when it is deleted.
            using (var stream = this.fileSystem.OpenFile(message.DestinationPath, FileAccess.Read, FileShare.Read))
            {
                artifactStorage.StoreArtifact(Data.RelatedDocumentIds, Data.CurrentCollection.OriginalFilename, stream);
            }

            this.fileSystem.DeleteFile(message.DestinationPath);
        }

        void ArtifactCollected()
        {
            // Cleared before the next item so that CurrentCollection is null while nothing is in
            // flight.
            Data.CurrentCollection = null;
            CollectNextArtifact();
        }
    }

    /// <summary>
    /// Persisted state of one collection run; RemainingArtifacts excludes CurrentCollection.
    /// </summary>
    public class ArtifactCollectionState
    {
        public LoggerReference Logger { get; set; }

        public ReferenceCollection RelatedDocumentIds { get; set; }

        public string RemoteSquid { get; set; }

        public List<TentacleArtifact> RemainingArtifacts { get; set; }

        public TentacleArtifact CurrentCollection { get; set; }
    }
}
