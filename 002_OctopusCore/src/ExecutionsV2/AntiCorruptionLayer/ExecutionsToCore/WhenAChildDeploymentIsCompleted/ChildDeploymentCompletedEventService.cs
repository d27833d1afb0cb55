/*
 * Builds the service-bus events that report a child deployment task as cancelled, failed,
 * succeeded or timed out. Each public method passes the task to GetDeploymentInfo. That method
 * first checks the task and loads the deployment in one unit of work, then loads the output
 * variables of the manifest variable set in a separate one. If the task does not qualify, the
 * public method returns null instead of an event. Only the succeeded event also carries whether
 * the task had warnings or errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Variables.Special;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted
{
    public class ChildDeploymentCompletedEventService : IChildDeploymentCompletedEventService
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ChildDeploymentCompletedEventService(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Null means the cancelled task is not a child deployment this service reports on; callers
        /// must handle that case.
        /// </summary>
        public async Task<ChildDeploymentCancelledServiceBusEvent?> CreateChildDeploymentCancelledEvent(ServerTaskCancelledDomainEvent serverTaskCancelledEvent, CancellationToken cancellationToken)
        {
            var deploymentInfo = await GetDeploymentInfo(serverTaskCancelledEvent.ServerTask, cancellationToken);

            if (deploymentInfo is null)
                return null;

            return new ChildDeploymentCancelledServiceBusEvent(
                deploymentInfo.Ids.ExternalId,
                deploymentInfo.Ids.SpaceId,
                deploymentInfo.Ids.ParentServerTaskId,
                deploymentInfo.Ids.ChildServerTaskId,
                deploymentInfo.Ids.DeploymentId,
                deploymentInfo.OutputVariables);
        }

        public async Task<ChildDeploymentFailedServiceBusEvent?> CreateChildDeploymentFailedEvent(ServerTaskFailedDomainEvent serverTaskFailedEvent, CancellationToken cancellationToken)
        {
            var deploymentInfo = await GetDeploymentInfo(serverTaskFailedEvent.ServerTask, cancellationToken);

            if (deploymentInfo is null)
                return null;

            return new ChildDeploymentFailedServiceBusEvent(
                deploymentInfo.Ids.ExternalId,
                deploymentInfo.Ids.SpaceId,
                deploymentInfo.Ids.ParentServerTaskId,
                deploymentInfo.Ids.ChildServerTaskId,
                deploymentInfo.Ids.DeploymentId,
                deploymentInfo.OutputVariables);
        }

        public async Task<ChildDeploymentSucceededServiceBusEvent?> CreateChildDeploymentSucceededEvent(ServerTaskSucceededDomainEvent serverTaskSucceededEvent, CancellationToken cancellationToken)
        {
            var deploymentInfo = await GetDeploymentInfo(serverTaskSucceededEvent.ServerTask, cancellationToken);

            if (deploymentInfo is null)
                return null;

            // The extra flag on the succeeded event comes straight from the task rather than from
            // the loaded deployment.
            return new ChildDeploymentSucceededServiceBusEvent(
                deploymentInfo.Ids.ExternalId,
                deploymentInfo.Ids.SpaceId,
                deploymentInfo.Ids.ParentServerTaskId,
                deploymentInfo.Ids.ChildServerTaskId,
                deploymentInfo.Ids.DeploymentId,
                deploymentInfo.OutputVariables,
                serverTaskSucceededEvent.ServerTask.HasWarningsOrErrors);
        }

        public async Task<ChildDeploymentTimedOutServiceBusEvent?> CreateChildDeploymentTimedOutEvent(ServerTaskTimedOutDomainEvent serverTaskTimedOutEvent, CancellationToken cancellationToken)
        {
            var deploymentInfo = await GetDeploymentInfo(serverTaskTimedOutEvent.ServerTask, cancellationToken);

            if (deploymentInfo is null)
                return null;

            return new ChildDeploymentTimedOutServiceBusEvent(
                deploymentInfo.Ids.ExternalId,
                deploymentInfo.Ids.SpaceId,
                deploymentInfo.Ids.ParentServerTaskId,
                deploymentInfo.Ids.ChildServerTaskId,
                deploymentInfo.Ids.DeploymentId,
                deploymentInfo.OutputVariables);
        }

        /// <summary>
        /// Returns null without touching storage unless the task has a parent task id and a space
        /// id, is a deployment, and has an external id. Because these checks run first, non-child
        /// or non-deployment tasks cost no database read.
        /// </summary>
        async Task<DeploymentIds?> GetDeploymentIds(ServerTask serverTask, CancellationToken cancellationToken)
        {
            if (serverTask.ParentServerTaskId is null)
                return null;

            if (serverTask.SpaceId is null)
                return null;

            if (!serverTask.IsDeployment())
                return null;

            if (serverTask.ExternalId is null)
                return null;

            var deploymentId = serverTask.GetDeploymentId();

            // Loads the deployment only for its manifest variable set id and space id. The space
            // id in the event therefore comes from the deployment, not from the task.
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>, DeploymentIds>(async (store, ct) =>
            {
                var deployment = await store.GetAsync(deploymentId, ct);

                return new DeploymentIds(
                    deploymentId,
                    serverTask.ExternalId,
                    serverTask.ParentServerTaskId,
                    serverTask.Id.ToServerTaskId(),
                    deployment.ManifestVariableSetId,
                    deployment.SpaceId);
            }, cancellationToken, "GetDeploymentIds");
        }

        /// <summary>
        /// Order matters: the variable set id is known only after the deployment has been loaded,
        /// so the outputs query cannot run first.
        /// </summary>
        async Task<DeploymentInfo?> GetDeploymentInfo(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deploymentIds = await GetDeploymentIds(serverTask, cancellationToken);

            if (deploymentIds is null)
                return null;

            var outputs = await GetOutputVariables(deploymentIds.ManifestVariableSetId, cancellationToken);

            return new DeploymentInfo(deploymentIds, outputs);
        }

        async Task<OutputVariableDto[]> GetOutputVariables(string? manifestVariableSetId, CancellationToken cancellationToken)
        {
            // If the ManifestVariableSetId is null, we can't return OutputVariables,
            // so return an empty array. We can still send the event, but without the output variables.
            if (manifestVariableSetId is null)
                return [];

            // Runs in its own unit of work, separate from the deployment lookup.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, OutputVariableDto[]>(async (queryExecutor, ct) =>
            {
                var variableSetIdField = new VariableSetDatabaseId(manifestVariableSetId);
                // LoadRequiredAsync expects the variable set to exist; a dangling id is not
                // treated like the null case above.
                var variableSetEntity = await queryExecutor.LoadRequiredAsync<VariableSet, VariableSetIdentifier>(variableSetIdField, ct);
                // The dictionary is used to resolve each output variable's value by its full raw
                // name.
                var variableSetDictionary = variableSetEntity.Variables.ToDictionary();

                var outputVariables = new Dictionary<string, OutputVariableDto>();
                foreach (var rawOutputVariable in variableSetEntity.Variables.Where(v => SpecialVariables.IsOutputVariable(v.Name)))
                {
                    var name = rawOutputVariable.Name;
                    var index = SpecialVariables.GetActionVariableIndex(name);
                    var machineIndex = SpecialVariables.GetOutputVariableMachineIndex(name);
                    var outputVariableName = SpecialVariables.GetOutputVariableName(name);

                    // Rewrites the raw name from its parsed parts. For example, index Deploy,
                    // machine index web01 and name Result give Deployment[Deploy][web01].Result;
                    // with no machine index the result is Deployment[Deploy].Result.
                    var commandOutputVariableName = string.IsNullOrEmpty(machineIndex)
                        ? $"Deployment[{index}].{outputVariableName}"
                        : $"Deployment[{index}][{machineIndex}].{outputVariableName}";

                    var value = variableSetDictionary.Get(name);
                    var propertyValue = new global::Octopus.Variables.PropertyValue(value, rawOutputVariable.IsSensitive);
                    // Keyed by the rewritten name, so when two raw variables map to the same name,
                    // only the last one seen is kept.
                    outputVariables[commandOutputVariableName] = new OutputVariableDto(commandOutputVariableName, propertyValue);
                }

                return outputVariables.Values.ToArray();
            }, cancellationToken, "GetOutputVariables");
        }

        /// <summary>
        /// Bundles the ids with the output variables so each public method can build its event from
        /// one result.
        /// </summary>
        record DeploymentInfo(DeploymentIds Ids, OutputVariableDto[] OutputVariables);

        /// <summary>
        /// Carries the ids the events need, plus the manifest variable set id that drives the
        /// outputs query.
        /// </summary>
        record DeploymentIds(
            CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId DeploymentId,
            ExternalServerTaskId ExternalId,
            ServerTaskId ParentServerTaskId,
            ServerTaskId ChildServerTaskId,
            string? ManifestVariableSetId,
            CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId);
    }
}
