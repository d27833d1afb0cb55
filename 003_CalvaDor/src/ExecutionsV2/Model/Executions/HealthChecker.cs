/*
 * Runs the health checks a HealthCheckCommand describes. It turns the type and error-handling
 * strings into enums, picks the candidate machines, and checks each one in parallel. Every result
 * goes into one shared collator. After all machines are processed, RunAction reads that collator
 * and throws ActivityFailedException if it reports failure. This is what the command handler
 * catches and turns into a failure event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class HealthChecker
    {
        readonly IMachineHealthProviderFactory healthProviderFactory;
        readonly IHealthCheckCore healthCheckCore;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;

        public HealthChecker(IMachineHealthProviderFactory healthProviderFactory, IHealthCheckCore healthCheckCore, ITaskLogFactory taskLogFactory, ITaskLogStack taskLogStack)
        {
            this.healthProviderFactory = healthProviderFactory;
            this.taskLogFactory = taskLogFactory;
            this.healthCheckCore = healthCheckCore;
            this.taskLogStack = taskLogStack;
        }

        public async Task PerformHealthChecks(HealthCheckCommand message, CancellationToken cancellationToken)
        {
            // An unrecognised type string throws InvalidOperationException here, before anything
            // is logged.
            var (healthCheckType, checkTypeMessage) = ParseToHealthCheckProperties(message.HealthCheckType);

            // The comparison is exact and case sensitive against the enum member's name. Any other
            // value, including the same word in another casing, falls back to
            // TreatExceptionsAsErrors.
            var exceptionHandling = message.ErrorHandling.Equals(Core.Resources.DeploymentStepProperties.HealthCheckErrorHandling.TreatExceptionsAsWarnings.ToString())
                ? ExceptionHandling.TreatExceptionsAsWarnings
                : ExceptionHandling.TreatExceptionsAsErrors;

            var taskLog = taskLogFactory.Create(message.TaskLogCorrelationId);
            taskLog.Info($"Performing a {checkTypeMessage} check");
            // One collator is captured by the per-machine closure and also passed to RunAction,
            // which reads the combined result after the parallel loop.
            var healthResultCollator = new HealthResultCollator();

            await RunAction(
                async (deploymentTarget, ct) => { await PerformHealthCheck(deploymentTarget, exceptionHandling, healthCheckType, healthResultCollator, ct); },
                message.SpecificMachines,
                message.ExcludedMachines,
                message.TenantId,
                message.EnvironmentId,
                message.Roles,
                taskLog,
                healthResultCollator,
                cancellationToken);
        }

        async Task RunAction(Func<DeploymentTarget, CancellationToken, Task> action,
            IReadOnlyCollection<string> specificMachines,
            IReadOnlyCollection<string> excludedMachines,
            TenantId tenantId,
            DeploymentEnvironmentId environmentId,
            IReadOnlyCollection<string> roles,
            ITaskLog taskLog,
            IHealthResultCollator healthResultCollator,
            CancellationToken cancellationToken)
        {
            // The candidate machines are materialised into a list once, before per-machine plans
            // are built from them.
            var machines = (await healthCheckCore.GetPossibleMachines(tenantId, environmentId, specificMachines, excludedMachines, roles, cancellationToken))
                .ToList();
            // With ContinueStartingNewTasks, a failing machine does not stop checks from starting
            // on the remaining machines, so every planned target contributes a result where it
            // can.
            await OctoParallel.ForEach(healthCheckCore.GetMachinePlans(machines, taskLog),
                MaxParallelism.DefaultForMixedTasks,
                async (x, ct) =>
                {
                    // The log scope uses each plan's correlation id, so output from parallel
                    // checks lands under its own machine.
                    using var machineTaskLogScope = taskLogStack.BeginScope(x.CorrelationId);
                    await action(x.WorkItem,
                        ct);
                },
                taskLogFactory,
                cancellationToken,
                OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                true);

            // wait for all tasks to complete. If any have failed, then fail.
            if (!healthResultCollator.WasSuccessful())
                throw new ActivityFailedException("The health check failed. One or more deployment targets were not available.");
        }

        /// <summary>
        /// The provider is chosen per target, so different target kinds can use different check
        /// logic. The provider call also saves the result before it is added to the shared
        /// collator.
        /// </summary>
        async Task PerformHealthCheck(DeploymentTarget deploymentTarget, ExceptionHandling exceptionHandling, HealthCheckType healthCheckType, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            var provider = healthProviderFactory.Get(deploymentTarget);
            var result = await provider.PerformHealthCheckWithHealthCheckTypeAndSaveResult(deploymentTarget, healthCheckType, cancellationToken, exceptionHandling);

            healthResultCollator.Add(result);
        }

        /// <summary>
        /// FullHealthCheck maps to RunScript with the message "full health", and ConnectionTest
        /// maps to OnlyConnectivity with "connection". Any other string throws.
        /// </summary>
        static HealthCheckProperties ParseToHealthCheckProperties(string healthCheckTypeString)
        {
            if (healthCheckTypeString.Equals(Core.Resources.DeploymentStepProperties.HealthCheckType.FullHealthCheck.ToString()))
            {
                return new HealthCheckProperties(HealthCheckType.RunScript, "full health");
            }

            if (healthCheckTypeString.Equals(Core.Resources.DeploymentStepProperties.HealthCheckType.ConnectionTest.ToString()))
            {
                return new HealthCheckProperties(HealthCheckType.OnlyConnectivity, "connection");
            }

            throw new InvalidOperationException($"Could not determine the type of health check to run ({healthCheckTypeString}).");
        }

        /// <summary>
        /// As a positional record, it supports the deconstruction into type and message used in
        /// PerformHealthChecks.
        /// </summary>
        private record HealthCheckProperties(HealthCheckType healthCheckType, string checkTypeMessage);
    }
}
