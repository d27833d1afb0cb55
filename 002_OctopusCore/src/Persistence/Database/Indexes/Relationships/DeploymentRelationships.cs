/*
 * Defines how a Deployment is linked to other stored documents, and how a Channel is linked to its
 * deployments. Each AddRelationship call pairs a RelationshipIdentifier with a lambda. Given the
 * source document and a queryable of the target type, that lambda filters down to the related
 * rows. The calls are chained on the single registry passed in, so together they add six
 * relationships.
 */
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DeploymentCompletions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class DeploymentRelationships : IContributeRelationships
    {
        /// <summary>
        /// The generic arguments are source type, target type and, where given, the target's id
        /// type; the ServerTask call leaves out the third.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // A null ManifestVariableSetId is compared as null rather than wrapped in a
            // VariableSetDatabaseId. The manifest query keeps only
            // DeploymentKubernetesResourceManifest rows before matching DeploymentId. In the
            // channel relationship the direction is reversed, and channel.Id is converted with
            // ToChannelId to match Deployment.ChannelId.
            relationships
                .AddRelationship<Deployment, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.DeploymentToVariableSet,
                    (deploy, query) => query.Where(t => t.Id == (deploy.ManifestVariableSetId != null ? new VariableSetDatabaseId(deploy.ManifestVariableSetId) : null)))
                .AddRelationship<Deployment, ServerTask>(RelationshipIdentifier.DeploymentToTask, 
                    (deploy, query) => query.Where(t => t.Id == deploy.TaskId))
                .AddRelationship<Deployment, DeploymentCompletion, string>(RelationshipIdentifier.DeploymentCompletionToDeployment,
                    (deploy, query) => query.Where(c => c.DeploymentId == deploy.Id))
                .AddRelationship<Deployment, KubernetesResourceManifest, KubernetesResourceManifestId>(RelationshipIdentifier.DeploymentToDeploymentKubernetesResourceManifest,
                    (deploy, query) => query.OfType<DeploymentKubernetesResourceManifest>().Where(krm => krm.DeploymentId == deploy.Id))
                .AddRelationship<Channel, Deployment, DeploymentId>(RelationshipIdentifier.DeploymentToChannel,
                    (channel, query) => query.Where(d => d.ChannelId == channel.Id.ToChannelId()))
                .AddRelationship<Deployment, DeploymentFreezeOverride, DeploymentFreezeOverrideId>(RelationshipIdentifier.DeploymentFreezeOverrideToDeployment,
                    (deployment, query) => query.Where(o => o.DeploymentId == deployment.Id));
        }
    }
}
