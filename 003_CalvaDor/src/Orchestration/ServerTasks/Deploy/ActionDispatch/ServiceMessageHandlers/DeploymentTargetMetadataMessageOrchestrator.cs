/*
 * Records deployment target metadata sent by a script through the "set-deploymenttargetmetadata"
 * message, but only while the inspection feature toggle is on. When the toggle is off, the message
 * is ignored before any validation. Otherwise the target id and the metadata must both be present,
 * and the metadata must parse as a JSON object. The parsed object is then stored as a new
 * inspection record, together with a freshly allocated id, the current space id, the target id and
 * the current UTC time, in one unit of work. The method returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Accounts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets.Licensing;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Time;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class DeploymentTargetMetadataMessageOrchestrator : ServiceMessageOrchestratorBase, IServiceMessageOrchestrator
    {
        /// <summary>
        /// The space partition is resolved only at the point of storing a record.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> specificSpacePartition;
        readonly IClock clock;
        private readonly DeploymentTargetMetadataInspectionFeatureToggle featureToggle;


        public DeploymentTargetMetadataMessageOrchestrator(IUnitOfWorkExecutor unitOfWorkExecutor,
            Lazy<ISpecificSpacePartition> specificSpacePartition,
            IClock clock,
            DeploymentTargetMetadataInspectionFeatureToggle featureToggle) : base(unitOfWorkExecutor)
        {
            this.specificSpacePartition = specificSpacePartition;
            this.clock = clock;
            this.featureToggle = featureToggle;
        }

        /// <summary>
        /// A new array is built on each read, and the property is virtual so a subclass can change
        /// the names.
        /// </summary>
        public virtual IReadOnlyCollection<string> SupportedMessageNames =>
            new[] { DeploymentTargetMetadataServiceMessageNames.CommandName };

        public async Task Execute(ScriptOutputAction action, VariableCollection variables, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // The return comes before validation, so even malformed messages produce no log entry
            // or error while the toggle is off.
            if (!featureToggle.IsEnabled) return;

            if (!action.ContainsPropertyWithValue(DeploymentTargetMetadataServiceMessageNames.DeploymentTargetId))
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, new[] { "Deployment target Id is missing" });

            // A property that is absent yields null here, which the emptiness check below treats
            // the same as an empty string.
            var rawMetaData = action.Properties.GetValueOrNull(DeploymentTargetMetadataServiceMessageNames.Metadata);

            if (string.IsNullOrEmpty(rawMetaData))
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, new[] { "Deployment target metadata is missing" });

            JObject metadata;
            try
            {
                // Malformed JSON raises JsonReaderException, which is replaced by a general
                // Exception with a fixed message and no inner exception.
                metadata = JObject.Parse(rawMetaData!);
            }
            catch (JsonReaderException)
            {
                throw new Exception("Failed to parse the inputs as valid json");
            }

            await UnitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                // The id is allocated through the same query executor that performs the insert,
                // inside one unit of work.
                var metadataInspection = new DeploymentTargetMetadataInspection(
                    await queryExecutor.AllocateIdAsync<DeploymentTargetMetadataInspection,
                        DeploymentTargetMetadataInspectionId>(ct),
                    this.specificSpacePartition.Value.SpaceId,
                    action.Properties[DeploymentTargetMetadataServiceMessageNames.DeploymentTargetId],
                    metadata,
                    clock.GetUtcTime());

                await queryExecutor.InsertAsync(metadataInspection, ct);
            }, cancellationToken);
        }

        /// <summary>
        /// These hold the service message name and the two property keys that the handler reads.
        /// </summary>
        private static class DeploymentTargetMetadataServiceMessageNames
        {
            public const string CommandName = "set-deploymenttargetmetadata";
            public const string DeploymentTargetId = "deploymentTargetId";
            public const string Metadata = "metadata";
        }
    }
}
