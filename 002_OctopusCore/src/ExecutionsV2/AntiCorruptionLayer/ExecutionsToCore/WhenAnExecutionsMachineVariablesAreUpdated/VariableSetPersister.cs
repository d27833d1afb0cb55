/*
 * Writes a variable collection into the manifest variable set of the deployment or runbook run
 * that owns a server task. The owner is found by querying deployments for a matching TaskId first,
 * then runbook runs, and the owner's ManifestVariableSetId becomes the store key. That set's
 * variables are then replaced as a whole and the set is saved. A missing owner throws a
 * DomainException, while a missing variable set is only logged at verbose level.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated
{
    public class VariableSetPersister
    {
        private IDocumentStore<Deployment, DeploymentId> deploymentStore;
        private IDocumentStore<RunbookRun, string> runbookRunStore;
        private readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        private readonly ILogger logger;

        public VariableSetPersister(IDocumentStore<Deployment, DeploymentId> deploymentStore, IDocumentStore<RunbookRun, string> runbookRunStore,
                                    IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore, ILogger logger)
        {
            this.deploymentStore = deploymentStore;
            this.runbookRunStore = runbookRunStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.logger = logger;
        }

        public async Task UpdateVariableSet(ServerTaskId serverTaskId, VariableCollection variableCollection, CancellationToken cancellationToken)
        {
            // The id lookup runs synchronously before the asynchronous load and save.
            var variableSetId = GetVariableSetIdentifierByServerTaskId(serverTaskId);
            await PersistVariableSetChanges(variableCollection, variableSetId, cancellationToken);
        }

        private async Task PersistVariableSetChanges(VariableCollection variableCollection, VariableSetIdentifier variableSetId, CancellationToken cancellationToken)
        {
            // GetOrNullAsync lets a missing set be logged and skipped instead of failing.
            var variableSet = await variableSetDocumentStore.GetOrNullAsync(variableSetId, cancellationToken);

            if (variableSet == null)
            {
                logger.Verbose("Could not replace variables for VariableSet {VariableSet} because it could not be found.", variableSetId);
                return;
            }

            // Every existing variable is replaced by the incoming collection rather than merged
            // with it; Update then persists the set.
            variableSet.ReplaceAllVariables(variableCollection);

            await variableSetDocumentStore.Update(variableSet, cancellationToken);
        }

        private VariableSetIdentifier GetVariableSetIdentifierByServerTaskId(ServerTaskId serverTaskId)
        {
            string? variableSetId = null;

            // Deployments are searched before runbook runs, and FirstOrDefault takes the first
            // match the query returns.
            var deployment = deploymentStore.Query().FirstOrDefault(d => d.TaskId == serverTaskId.Value);

            if (deployment is not null)
            {
                variableSetId = deployment.ManifestVariableSetId;
            }
            else
            {
                var runbookRun = runbookRunStore.Query().FirstOrDefault(d => d.TaskId == serverTaskId.Value);

                if (runbookRun is not null)
                {
                    variableSetId = runbookRun.ManifestVariableSetId;
                }
            }

            // This is also reached when a matching owner has a null ManifestVariableSetId.
            if (variableSetId is null)
            {
                throw new DomainException($"Could not find a deployment or runbook run for the given server task ID {serverTaskId.Value}.");
            }

            // The string id is wrapped as a VariableSetDatabaseId and returned as the
            // VariableSetIdentifier key that the variable set store uses.
            return new VariableSetDatabaseId(variableSetId);
        }
    }
}
