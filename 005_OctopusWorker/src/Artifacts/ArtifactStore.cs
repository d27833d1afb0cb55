/*
 * Records the artifacts a server task produces. The constructor reads the task once, in a read
 * transaction, and caches its id and the ids of its environment, project and tenant. When the task
 * is the built-in deploy task and its deployment loads, it also caches the deployment and release
 * ids. Save then builds an Artifact document from those cached ids, inserts it, streams the
 * content into the attachment store and commits. Every Save on one instance links to the same
 * task, and the database must be reachable when the store is built.
 */
using Halibut;
using Nevermore;
using Newtonsoft.Json.Linq;
using Octopus.Core;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;

namespace Octopus.Worker.Artifacts
{
    public class ArtifactStore : IArtifactStore
    {
        readonly IRelationalStore store;
        private readonly IAttachmentStore attachmentStore;
        readonly string taskId;
        readonly string environmentId;
        readonly string projectId;
        readonly string tenantId;
        /// <summary>
        /// These two stay null unless the task is a deploy task with a deployment that loads; Save
        /// adds them to the related ids as they are.
        /// </summary>
        readonly string deploymentId;
        readonly string releaseId;

        public ArtifactStore(IRelationalStore store, ITaskContext taskContext, IAttachmentStore attachmentStore)
        {
            this.store = store;
            this.attachmentStore = attachmentStore;
            using (var tx = store.BeginTransaction(Nevermore.RetriableOperation.Read, "ArtifactStore"))
            {
                var serverTask = tx.Load<ServerTask>(taskContext.TaskId);

                // Store the ID of the server task. This is intentionally duplicated because Server Tasks could 
                // and should purge or move their artifacts
                taskId = serverTask.Id;

                // Copy over document ids that will indicate accessibility
                environmentId = serverTask.EnvironmentId;
                projectId = serverTask.ProjectId;
                tenantId = serverTask.TenantId;

                // Any task other than the built-in deploy task stops here, leaving deploymentId
                // and releaseId null.
                if (serverTask.Name != BuiltInTasks.Deploy.Name)
                    // Only deploy tasks are associated with the 
                    return;

                // The deployment id is read from the task's argument JSON; without that argument
                // the task is treated as having no deployment.
                if (!serverTask.Arguments.TryGetValue(BuiltInTasks.Deploy.Arguments.DeploymentId, out var value))
                    return;

                // The argument is a JToken; Value<string>() reads it as a plain string id.
                var deploymentId = value.Value<string>();
                var deployment = tx.Load<Deployment>(deploymentId);
                if (deployment == null)
                    return;

                this.deploymentId = deployment.Id;
                
                // Now copy over the release ID the deployment relates to 
                releaseId = deployment.ReleaseId;
            }
        }

        public void Save(string name, DataStream dataStream)
        {
            using (var tx = store.BeginTransaction(Nevermore.RetriableOperation.Read, "ArtifactStore"))
            {
                var artifact = new Artifact(name)
                {
                    EnvironmentId = environmentId,
                    ProjectId = projectId,
                    TenantId = tenantId
                };

                // RelatedDocumentIds collects every id the artifact is tied to, starting with the
                // owning task.
                artifact.RelatedDocumentIds.Add(taskId);

                // Tenant ids can be null
                if (tenantId != null)
                {
                    artifact.RelatedDocumentIds.Add(tenantId);
                }

                artifact.RelatedDocumentIds.Add(environmentId);
                artifact.RelatedDocumentIds.Add(projectId);

                // Deployment / Release are optional
                artifact.RelatedDocumentIds.Add(deploymentId);
                artifact.RelatedDocumentIds.Add(releaseId);

                // The document is inserted first. Its content then goes to the attachment store
                // under ContentAttachmentKey. The commit comes only after that write returns, so
                // an exception while copying the stream leaves the insert uncommitted.
                tx.Insert(artifact);
                attachmentStore.ActOnFileDirectly(artifact.ContentAttachmentKey, x => dataStream.Receiver().SaveTo(x));

                tx.Commit();
            }
        }
    }
}
