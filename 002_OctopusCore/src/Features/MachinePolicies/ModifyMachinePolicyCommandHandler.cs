/*
 * Applies a modify command to a stored machine policy and saves it. Handle loads the policy by id
 * and refuses to clear the default flag on the current default policy. It then maps the command
 * fields onto the loaded policy and runs the inherited validation, default-uniqueness and cron
 * steps on the result. Only after all of these return does it write the policy back. Mapping must
 * follow the default check, because mapping overwrites IsDefault, and it must precede validation,
 * so that validation sees the merged policy.
 */
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies
{
    public class ModifyMachinePolicyCommandHandler : MachinePolicyCommandHandler, IHandleCommand<ModifyMachinePolicyCommand, ModifyMachinePolicyResponse>
    {
        public ModifyMachinePolicyCommandHandler(IDocumentStore<MachinePolicy, string> policyStore, IDocumentValidator<MachinePolicy> policyValidator) : base(policyStore, policyValidator)
        {
        }

        public async Task<ModifyMachinePolicyResponse> Handle(ModifyMachinePolicyCommand command, CancellationToken cancellationToken)
        {
            // The policy is looked up by the command's id value alone, and the command's SpaceId
            // is applied later during mapping.
            var policy = await PolicyStore.GetAsync(command.Id.Value, cancellationToken);

            // This runs against the stored policy before mapping overwrites IsDefault. For a
            // stored default policy, an IsDefault of null or false throws and true passes; a
            // non-default policy always passes.
            ValidateNotRemovingLastIsDefault(policy, command.IsDefault);

            // This mutates the loaded policy in place, so every later step works on the merged
            // result.
            MapCommandToMachinePolicy(command, policy);
            // Validation runs on the merged policy, so fields the command omitted are validated
            // with their stored values.
            await ValidateMachinePolicyResource(policy, cancellationToken);

            // This runs after validation and before the update, so the policy is written only once
            // these steps return.
            await EnsureOnlyOneMachinePolicyIsDefault(policy, cancellationToken);
            SanitizeCronExpression(policy);

            // The update is reached only if every earlier step returned without throwing.
            await PolicyStore.Update(policy, cancellationToken);

            // The response reflects the policy exactly as it was passed to Update.
            return new ModifyMachinePolicyResponse(policy.ToMachinePolicyResource());
        }

        /// <summary>
        /// Copies the command onto the policy. Space and Name are always overwritten. Every other
        /// field is overwritten only when the command's value is non-null, so an omitted field
        /// keeps its stored value, and a supplied sub-policy replaces the stored one rather than
        /// merging with it.
        /// </summary>
        void MapCommandToMachinePolicy(ModifyMachinePolicyCommand command, MachinePolicy machinePolicy)
        {
            machinePolicy.ChangeSpaceId(command.SpaceId);
            machinePolicy.Name = command.Name;
            if (command.Description != null)
            {
                // Like the lifecycle description, this is trimmed and limited to 10 * 1024 = 10240
                // characters.
                machinePolicy.Description = command.Description.TrimAndVerifyLengthLessThan(10 * 1024);
            }

            if (command.IsDefault.HasValue)
            {
                machinePolicy.IsDefault = command.IsDefault.Value;
            }

            if (command.MachineHealthCheckPolicy != null)
            {
                machinePolicy.MachineHealthCheckPolicy = command.MachineHealthCheckPolicy.ToMachineHealthCheckPolicy();
            }

            if (command.MachineConnectivityPolicy != null)
            {
                machinePolicy.MachineConnectivityPolicy = command.MachineConnectivityPolicy.ToMachineConnectivityPolicy();
            }

            if (command.MachineCleanupPolicy != null)
            {
                machinePolicy.MachineCleanupPolicy = command.MachineCleanupPolicy.ToMachineCleanupPolicy();
            }

            if (command.MachineUpdatePolicy != null)
            {
                machinePolicy.MachineUpdatePolicy = command.MachineUpdatePolicy.ToMachineUpdatePolicy();
            }

            if (command.MachineRpcCallRetryPolicy != null)
            {
                // Built field by field from the resource, and it replaces the stored RPC retry
                // policy whole rather than updating its fields.
                machinePolicy.MachineRpcCallRetryPolicy = new MachineRpcCallRetryPolicy
                {
                    Enabled = command.MachineRpcCallRetryPolicy.Enabled,
                    RetryDuration = command.MachineRpcCallRetryPolicy.RetryDuration,
                    HealthCheckRetryDuration = command.MachineRpcCallRetryPolicy.HealthCheckRetryDuration,
                };
            }

            if (command.MachinePackageCacheRetentionPolicy != null)
            {
                machinePolicy.MachinePackageCacheRetentionPolicy = command.MachinePackageCacheRetentionPolicy.ToModel();
            }

            // For the nullable timing values, HasValue decides the copy. A command that omits all
            // of them leaves every stored timing unchanged.
            if (command.PollingRequestQueueTimeout.HasValue)
            {
                machinePolicy.PollingRequestQueueTimeout = command.PollingRequestQueueTimeout.Value;
            }

            if (command.ConnectionRetrySleepInterval.HasValue)
            {
                machinePolicy.ConnectionRetrySleepInterval = command.ConnectionRetrySleepInterval.Value;
            }

            if (command.ConnectionRetryCountLimit.HasValue)
            {
                machinePolicy.ConnectionRetryCountLimit = command.ConnectionRetryCountLimit.Value;
            }

            if (command.ConnectionRetryTimeLimit.HasValue)
            {
                machinePolicy.ConnectionRetryTimeLimit = command.ConnectionRetryTimeLimit.Value;
            }

            if (command.ConnectionConnectTimeout.HasValue)
            {
                machinePolicy.ConnectionConnectTimeout = command.ConnectionConnectTimeout.Value;
            }
        }

        /// <summary>
        /// Throws a DomainValidationException holding one failure only when a stored policy exists,
        /// is the default, and the new flag is not explicitly true. A null existing policy passes
        /// this check.
        /// </summary>
        static void ValidateNotRemovingLastIsDefault(MachinePolicy? existing, bool? modifiedIsDefault)
        {
            if (existing is not null && existing.IsDefault && modifiedIsDefault != true)
            {
                var validationFailure = new ValidationFailure(string.Empty, "There must be a default machine policy. To change which policy is the default, set the IsDefault flag on another policy.");
                throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
            }
        }
    }
}
