/*
 * Handles the command that creates a machine policy. Handle builds a MachinePolicy from the
 * command and runs it through the inherited validation and default-policy check. It then sanitizes
 * the policy's cron expression, stores it through the inherited PolicyStore and returns it mapped
 * back to a resource. MapCommandToModel starts from the factory's empty policy for the command's
 * space, so any optional value the command leaves null keeps the factory's value.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies;

public class CreateMachinePolicyCommandHandler : MachinePolicyCommandHandler,
    IHandleCommand<CreateMachinePolicyCommand, CreateMachinePolicyResponse>
{
    /// <summary>
    /// Supplies the starting policy for a space; its values act as the defaults for every optional
    /// command field.
    /// </summary>
    readonly IMachinePolicyFactory machinePolicyFactory;

    public CreateMachinePolicyCommandHandler(
        IDocumentStore<MachinePolicy, string> policyStore,
        IDocumentValidator<MachinePolicy> policyValidator,
        IMachinePolicyFactory machinePolicyFactory) : base(policyStore, policyValidator)
    {
        this.machinePolicyFactory = machinePolicyFactory;
    }

    public async Task<CreateMachinePolicyResponse> Handle(CreateMachinePolicyCommand command,
        CancellationToken cancellationToken)
    {
        var newPolicy = await MapCommandToModel(command, cancellationToken);

        await ValidateMachinePolicyResource(newPolicy, cancellationToken);

        await EnsureOnlyOneMachinePolicyIsDefault(newPolicy, cancellationToken);

        SanitizeCronExpression(newPolicy);

        // Each earlier step is awaited before the add, so the stored policy is the one after
        // validation, the default check and cron sanitizing.
        await PolicyStore.Add(newPolicy, cancellationToken);

        return new CreateMachinePolicyResponse(newPolicy.ToMachinePolicyResource());
    }

    async Task<MachinePolicy> MapCommandToModel(CreateMachinePolicyCommand command, CancellationToken cancellationToken)
    {
        // Starting from the factory's policy rather than a bare object is what gives the null
        // checks below their fallback values.
        var newPolicy = await machinePolicyFactory.CreateEmpty(command.SpaceId, cancellationToken);
        newPolicy.Name = command.Name;
        newPolicy.Description = command.Description.TrimAndVerifyLengthLessThan(10240);
        newPolicy.IsDefault = command.IsDefault;
        newPolicy.MachineHealthCheckPolicy = command.MachineHealthCheckPolicy.ToMachineHealthCheckPolicy();
        newPolicy.MachineConnectivityPolicy = command.MachineConnectivityPolicy.ToMachineConnectivityPolicy();
        newPolicy.MachineCleanupPolicy = command.MachineCleanupPolicy.ToMachineCleanupPolicy();
        newPolicy.MachineUpdatePolicy = command.MachineUpdatePolicy.ToMachineUpdatePolicy();

        // For each nullable setting, null means the value was not given. A command with
        // ConnectionRetryCountLimit null keeps the factory's count, while 5 replaces it with 5.
        newPolicy.PollingRequestQueueTimeout =
            command.PollingRequestQueueTimeout == null
                ? newPolicy.PollingRequestQueueTimeout
                : (System.TimeSpan)command.PollingRequestQueueTimeout;
        newPolicy.ConnectionRetrySleepInterval =
            command.ConnectionRetrySleepInterval == null
                ? newPolicy.ConnectionRetrySleepInterval
                : (System.TimeSpan)command.ConnectionRetrySleepInterval;
        newPolicy.ConnectionRetryCountLimit =
            command.ConnectionRetryCountLimit == null
                ? newPolicy.ConnectionRetryCountLimit
                : (int)command.ConnectionRetryCountLimit;
        newPolicy.ConnectionRetryTimeLimit =
            command.ConnectionRetryTimeLimit == null
                ? newPolicy.ConnectionRetryTimeLimit
                : (System.TimeSpan)command.ConnectionRetryTimeLimit;
        newPolicy.ConnectionConnectTimeout =
            command.ConnectionConnectTimeout == null
                ? newPolicy.ConnectionConnectTimeout
                : (System.TimeSpan)command.ConnectionConnectTimeout;

        // A null retention policy leaves the factory's retention policy in place instead of
        // clearing it.
        if (command.MachinePackageCacheRetentionPolicy != null)
        {
            newPolicy.MachinePackageCacheRetentionPolicy =
                command.MachinePackageCacheRetentionPolicy.ToModel();
        }

        if (command.MachineRpcCallRetryPolicy != null)
        {
            // The RPC retry settings are copied field by field into a new model object, so the
            // model does not hold the command's own object.
            newPolicy.MachineRpcCallRetryPolicy = new MachineRpcCallRetryPolicy
            {
                Enabled = command.MachineRpcCallRetryPolicy.Enabled,
                RetryDuration = command.MachineRpcCallRetryPolicy.RetryDuration,
                HealthCheckRetryDuration = command.MachineRpcCallRetryPolicy.HealthCheckRetryDuration
            };
        }

        return newPolicy;
    }
}
