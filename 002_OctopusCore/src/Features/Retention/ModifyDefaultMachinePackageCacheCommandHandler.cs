/*
 * Updates a stored space default machine package cache retention policy. Handle loads the policy
 * by id through the generic RetentionPolicyBase store and rejects a missing policy or one whose
 * retention type differs from the command's. It then lets MapCommandToModel switch the policy to
 * the Quantities or FreeSpace strategy in place before saving it and returning its resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention;

public class ModifyDefaultMachinePackageCacheCommandHandler(IDocumentStore<RetentionPolicyBase, string> retentionPolicyDocumentStore)
    : IHandleCommand<ModifyDefaultMachinePackageCacheCommand,
        ModifyDefaultRetentionPolicyResponse>
{
    public async Task<ModifyDefaultRetentionPolicyResponse> Handle(ModifyDefaultMachinePackageCacheCommand command, CancellationToken cancellationToken)
    {
        var policy = await retentionPolicyDocumentStore.GetOrNullAsync(command.Id.Value, cancellationToken);
        if (policy is null)
        {
            throw new EntityNotFoundException($"No default retention policy found in {command.SpaceId} with id '{command.Id}'.");
        }

        // Types are compared by their underlying Value, so a command cannot turn one kind of
        // policy into another.
        if (!Equals(policy.RetentionType.Value, command.RetentionType.Value))
        {
            throw new DomainException($"Retention type cannot be changed.");
        }

        var updatedPolicy = MapCommandToModel(command, policy, cancellationToken);
        await retentionPolicyDocumentStore.Update(updatedPolicy, cancellationToken);

        return new ModifyDefaultRetentionPolicyResponse(updatedPolicy.ToResource());
    }

    private RetentionPolicyBase MapCommandToModel(ModifyDefaultMachinePackageCacheCommand command, RetentionPolicyBase policy, CancellationToken ct)
    {
        // Quantities passes both the version and package limits, with their unit text parsed into
        // the model unit enum, and a null unit stays null. FreeSpace takes no values. Any other
        // strategy throws a DomainException before anything is saved.
        if (command.Strategy == DefaultMachinePackageCacheRetentionStrategy.Quantities)
        {
            (policy as SpaceDefaultMachinePackageCacheRetentionPolicy)?.ToQuantitiesStrategy(
                command.QuantityOfVersionsToKeep,
                command.VersionUnit?.ToEnum<Core.Model.Policies.MachinePackageCacheRetentionUnit>(),
                command.QuantityOfPackagesToKeep,
                command.PackageUnit?.ToEnum<Core.Model.Policies.MachinePackageCacheRetentionUnit>());
        }
        else if (command.Strategy == DefaultMachinePackageCacheRetentionStrategy.FreeSpace)
        {
            (policy as SpaceDefaultMachinePackageCacheRetentionPolicy)?.ToFreeSpaceStrategy();
        }
        else
        {
            throw new DomainException($"The strategy '{command.Strategy}' is not supported. Please choose one of the following options: ['FreeSpace', 'Quantities']");
        }

        // This returns the same instance it received, now changed, and Handle then saves it.
        return policy;
    }   
}
