/*
 * Tells the relationship registry how to find the documents tied to a RunbookRun: its manifest
 * variable set, its server task, and the Kubernetes resource manifests recorded for that run.
 */
using System.Linq;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class RunbookRunRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // When ManifestVariableSetId is null, Where(_ => false) returns an empty result, so no
            // VariableSetDatabaseId is ever built from null. The manifest query first narrows
            // KubernetesResourceManifest to the RunbookRunKubernetesResourceManifest subtype,
            // because only that subtype carries a RunbookRunId.
            relationships
                .AddRelationship<RunbookRun, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.ManifestVariablesToRunbookRun,
                    (run, query) => run.ManifestVariableSetId != null
                        ? query.Where(v => v.Id == new VariableSetDatabaseId(run.ManifestVariableSetId))
                        : query.Where(_ => false))
                .AddRelationship<RunbookRun, ServerTask>(RelationshipIdentifier.ServerTaskToRunbookRun,
                    (run, query) => query.Where(s => s.Id == run.TaskId))
                .AddRelationship<RunbookRun, KubernetesResourceManifest, KubernetesResourceManifestId>(RelationshipIdentifier.RunbookRunToRunbookRunKubernetesResourceManifest,
                    (runbookRun, query) => query.OfType<RunbookRunKubernetesResourceManifest>().Where(krm => krm.RunbookRunId.Value == runbookRun.Id));
        }
    }
}
