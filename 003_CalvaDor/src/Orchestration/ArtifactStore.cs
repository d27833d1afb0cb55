/*
 * Records files produced by the running server task as artifacts. The constructor reads the task
 * once and caches its task, environment and project ids. It also caches the deployment and release
 * ids, but only when the task is named Deploy and its arguments name a deployment that loads. Save
 * then inserts an artifact document linked to those cached ids, writes the stream into the
 * artifact's attachment, and commits.
 */
using Halibut;
using Newtonsoft.Json.Linq;
using Octopus.Client.Model.BuiltInTasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Worker.Artifacts;

namespace CalvaDor.Orchestration
{
    public class ArtifactStore : IArtifactStore
    {
        readonly IRelationalStore store;
        readonly IAttachmentStore attachmentStore;
        readonly string taskId;
        readonly string environmentId;
        readonly string projectId;
        readonly string deploymentId;
        readonly string releaseId;

        public ArtifactStore(IRelationalStore store, ITaskContext taskContext, IAttachmentStore attachmentStore)
        {
            this.store = store;
            this.attachmentStore = attachmentStore;
            using (var tx = store.BeginTransaction(RetriableOperation.Select | RetriableOperation.Insert))
            {
                var serverTask = tx.Load<ServerTask>(taskContext.TaskId);
                taskId = serverTask.Id;
                environmentId = serverTask.EnvironmentId;
                projectId = serverTask.ProjectId;
                // For any other task the constructor stops here, leaving deploymentId and
                // releaseId null, and Save still adds both to the related ids.
                if(serverTask.Name != "Deploy") return;
                
                JToken deploymentIdToken;
                // Without a deployment id argument, the deployment and release ids stay null.
                if(!serverTask.Arguments.TryGetValue(Deploy.Arguments.DeploymentId, out deploymentIdToken))
                    return;
                
                var deploymentIdValue = deploymentIdToken.Value<string>();
                
                var deployment = tx.Load<Deployment>(deploymentIdValue);
                // A deployment that does not load likewise leaves both ids unset.
                if (deployment == null)
                    return;
                    
                this.deploymentId = deployment.Id;
                this.releaseId = deployment.ReleaseId;
            }
        }

        public void Save(string name, DataStream dataStream)
        {
            using (var tx = store.BeginTransaction(RetriableOperation.Select | RetriableOperation.Insert))
            {
                var artifact = new Artifact(name);
                artifact.EnvironmentId = environmentId;
                artifact.ProjectId = projectId;
                artifact.RelatedDocumentIds.Add(taskId);
                artifact.RelatedDocumentIds.Add(environmentId);
                artifact.RelatedDocumentIds.Add(projectId);
                artifact.RelatedDocumentIds.Add(deploymentId);
                artifact.RelatedDocumentIds.Add(releaseId);
                tx.Insert(artifact);
                // The stream is written before Commit, so the artifact row is committed only after
                // SaveTo returns; if it throws, the using block disposes the transaction without
                // reaching Commit.
                attachmentStore.ActOnFileDirectly(artifact.ContentAttachmentKey, file =>
                {
                    dataStream.Receiver().SaveTo(file);
                });

                tx.Commit();
            }
        }
    }
}
