/*
 * Creates a deployment target from a script's service message. The message's properties give a
 * target type id, the target inputs as JSON and, optionally, a default worker pool. The base
 * orchestrator drives the flow and calls the overrides here: GetProvider picks the latest type
 * provider for the target id, and GetAccountsToValidate pulls account references out of the inputs
 * using the type's input schema. BuildEndpoint then turns the inputs, type, version and resolved
 * worker pool into the endpoint. Both input-reading overrides cast the provider to
 * StepPackageDeploymentTargetTypeProvider and parse the inputs from the message again on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using Octopus.Shared.Links;
using Octopus.Variables;
using Octopus.Core.Model.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget
{
    internal class StepPackageCreateDeploymentTargetOrchestrator : CreateDeploymentTargetOrchestrator
    {
        private readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        private readonly IStepPackageInputSchemaQuery schemaQuery;

        /// <summary>
        /// This orchestrator handles only messages with this name.
        /// </summary>
        public override IReadOnlyCollection<string> SupportedMessageNames { get; } = new[]
        {
            StepPackageCreateTargetServiceMessageHandlerPropertyNames.CreateTargetName
        };

        public StepPackageCreateDeploymentTargetOrchestrator(
            IHealthCheckCore healthCheckCore,
            ILicenseChecker licenseChecker,
            IMachineService machineService,
            IMachineVariableCollector machineVariableCollector,
            Lazy<ISpecificSpacePartition> spacePartition,
            IRawEventStore eventStore,
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            IValidator<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget> deploymentTargetValidator,
            ITenantScopingValidator tenantScopingValidator,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IEndpointService endpointService,
            IStepPackageInputSchemaQuery schemaQuery,
            ITaskLogStack taskLogStack,
            IMachineHealthProviderFactory healthProviderFactory,
            IIdAllocator idAllocator,
            ISlugProvider<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget, string> slugProvider) : base(
            healthCheckCore,
            licenseChecker,
            machineService,
            machineVariableCollector,
            spacePartition,
            eventStore,
            deploymentTargetTypeRegistry,
            deploymentTargetValidator,
            tenantScopingValidator,
            taskLogFactory,
            unitOfWorkExecutor,
            endpointService,
            taskLogStack,
            healthProviderFactory,
            idAllocator,
            slugProvider)
        {
            // The registry is also passed to the base class; this copy is used to look up
            // providers by target id.
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.schemaQuery = schemaQuery;
        }

        protected override IDeploymentTargetTypeProvider GetProvider(ScriptOutputAction action)
        {
            // GetValueOrNull leaves targetId null when the message lacks the property, and the
            // registry is then asked with null.
            var targetId = action.Properties.GetValueOrNull(StepPackageCreateTargetServiceMessageHandlerPropertyNames.TargetId);
            var provider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(targetId);
            // When no provider matches, the action is reported as not valid. The message names the
            // action and the target id and gives a help link.
            if (provider is null)
            {
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, new[] { $"{action.Name} does not support " +
                    $"creating deployment targets with a target identifier of {targetId}. See {OctoLink.Create("StepPackageDynamicTargets")} for the list of currently supported targets." });
            }
            return provider;
        }

        protected override IEnumerable<string> GetAccountsToValidate(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider)
        {

            // The method uses yield return, so none of this body runs until the caller enumerates
            // the result, and that includes parsing. Missing or malformed inputs therefore only
            // surface at enumeration.
            var inputs = GetInputs(action);

            // The account paths depend on the target type id and version as well as on the inputs.
            // The cast throws InvalidCastException for any other provider type.
            foreach (var path in schemaQuery.GetAccountReferencePaths(((StepPackageDeploymentTargetTypeProvider)provider).DeploymentTargetType.Id, ((StepPackageDeploymentTargetTypeProvider)provider).Version, inputs))
            {
                var token = inputs.GetTokenAt(path);
                // A path the schema lists but the inputs lack is skipped, as is a token whose
                // value is null. Only account values that are present are yielded.
                if (token is null)
                    continue;

                var value = token.Value<string>();
                if (value is null)
                    continue;

                yield return value;
            }
        }

        protected override string AuditMessage(IDeploymentTargetTypeProvider provider)
        {
            // The audit text is the target type's display name.
            return provider.DeploymentTargetType.DisplayName;
        }

        /// <summary>
        /// The worker pool lookup is the only awaited step; the inputs, type id and version come
        /// straight from the message and the provider.
        /// </summary>
        protected override async Task<Endpoint> BuildEndpoint(ScriptOutputAction action, VariableDictionary variableDictionary, IDeploymentTargetTypeProvider provider, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var inputs = GetInputs(action);
            return new StepPackageEndpoint
            {
                Inputs = inputs,
                DeploymentTargetTypeId = ((StepPackageDeploymentTargetTypeProvider)provider).DeploymentTargetType.Id,
                StepPackageVersion = ((StepPackageDeploymentTargetTypeProvider)provider).Version,
                DefaultWorkerPoolId = await GetWorkerPoolId(action.Properties, variableDictionary, cancellationToken)
            };
        }

        private static StepPackageInputs GetInputs(ScriptOutputAction action)
        {
            // Try and parse the Inputs into key value pairs.
            var inputs = action.Properties.GetValueOrNull(StepPackageCreateTargetServiceMessageHandlerPropertyNames.Inputs);
            // A missing or empty inputs property stops target creation with an exception.
            if (string.IsNullOrEmpty(inputs))
            {
                throw new Exception("Inputs are required");
            }

            JObject parsedInputs;
            try
            {
                parsedInputs = JObject.Parse(inputs);
            }
            catch (JsonReaderException)
            {
                throw new Exception("Failed to parse the inputs as valid json");
            }

            return new StepPackageInputs(parsedInputs);
        }

        private async Task<string?> GetWorkerPoolId(IDictionary<string, string> messageProperties, VariableDictionary variables, CancellationToken cancellationToken)
        {
            // TryGetValue leaves workerPoolIdOrName null when the property is absent, and the
            // blank check below treats that like an empty value.
            messageProperties.TryGetValue(StepPackageCreateTargetServiceMessageHandlerPropertyNames.WorkerPoolIdOrName, out var workerPoolIdOrName);

            if (string.IsNullOrWhiteSpace(workerPoolIdOrName))
            {
                // When the message gives no usable value, the worker pool id from the deployment's
                // variables is used instead.
                workerPoolIdOrName = variables.Get(Octopus.Variables.KnownVariables.WorkerPool.Id);
            }

            // If neither source gives a value, there is no default pool and no query is made.
            if (string.IsNullOrWhiteSpace(workerPoolIdOrName))
            {
                return null;
            }

            // The value is matched against worker pools by id or name, and the id of the first
            // match is taken; no match gives null.
            var poolId = await UnitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
            {
                // The query is synchronous; this await only satisfies the async delegate.
                await Task.CompletedTask;
                return queryExecutor
                    .Query<WorkerPool>()
                    .FilterByIdOrNameWhereNotEmpty(workerPoolIdOrName)
                    .FirstOrDefault()?.Id;
            }, cancellationToken, nameof(GetWorkerPoolId));

            // Example: a name that matches no pool yields null here, so the endpoint gets no
            // default worker pool and no error is raised.
            if (string.IsNullOrWhiteSpace(poolId))
            {
                return null;
            }

            return poolId;
        }

        protected override void LogScriptOutputAction(ScriptOutputAction action, string handlerContext, ITaskLog taskLog)
        {
            // Logs at verbose level as "context - action name".
            taskLog.Verbose(handlerContext + " - " + action.Name);
        }

        /// <summary>
        /// Holds the property keys read from the service message, plus the message name this
        /// orchestrator answers to.
        /// </summary>
        internal static class StepPackageCreateTargetServiceMessageHandlerPropertyNames
        {
            public const string CreateTargetName = "createStepPackageTarget";
            public const string TargetId = "targetId";
            public const string Inputs = "inputs";
            public const string WorkerPoolIdOrName = "octopusDefaultWorkerPoolIdOrName";
        }

    }
}
