/*
 * Base class for health check executions. It builds a HealthCheckCommand from the step's props and
 * evaluated variables, and reports a missing value as an error Result instead of throwing.
 */
using System;
using Octopus.Core.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class HealthCheckExecution : CompletableGenericExecution<DispatcherExecutionProps>
    {
        protected HealthCheckExecution(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; set; }

        /// <summary>
        /// Variables are evaluated once and reused for every lookup. The checks run in order:
        /// health check type, error handling, then process execution id, and the first missing one
        /// decides the error returned. Roles, specific machines and excluded machines are read
        /// without checks.
        /// </summary>
        protected Result<HealthCheckCommand> CreateHealthCheckCommand(DispatcherExecutionProps props, HealthCheckId healthCheckId)
        {
            var evaluatedVariables = props.EvaluateVariables();
            var healthCheckType = evaluatedVariables.Get(SpecialVariables.Action.HealthCheck.Type);

            if (healthCheckType == null)
            {
                return Result<HealthCheckCommand>.CreateError(KnownExecutionError.CreateGeneralError("Special variable for health check type not found."));
            }

            var errorHandling = evaluatedVariables.Get(SpecialVariables.Action.HealthCheck.ErrorHandling);

            if (errorHandling == null)
            {
                return Result<HealthCheckCommand>.CreateError(KnownExecutionError.CreateGeneralError("Error handling variable not found."));
            }

            var roles = evaluatedVariables.GetStrings(SpecialVariables.Action.TargetRoles);
            var specificMachines = evaluatedVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachines = evaluatedVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);

            // The command is built with the id checked here.
            if (props.StepExecutionProps.ProcessExecutionId == null)
            {
                return Result<HealthCheckCommand>.CreateError(KnownExecutionError.CreateGeneralError("Process execution ID is required."));
            }

            // The three string lists are copied with ToArray. Tenant and environment come from the
            // action command's deployment, and these are what the health checker later uses to
            // choose machines.
            var command = new HealthCheckCommand(
                healthCheckId,
                props.StepExecutionProps.ProcessExecutionId,
                props.StepExecutionId,
                props.MachineExecutionId,
                healthCheckType,
                errorHandling,
                roles.ToArray(),
                specificMachines.ToArray(),
                excludedMachines.ToArray(),
                props.TaskLogForActionAndTargetCorrelationId,
                props.ActionCommand.Deployment.TenantId,
                props.ActionCommand.Deployment.EnvironmentId);
            
            // Reaching here means all three required values were present.
            return Result<HealthCheckCommand>.CreateSuccess(command);
        }
    }
}
