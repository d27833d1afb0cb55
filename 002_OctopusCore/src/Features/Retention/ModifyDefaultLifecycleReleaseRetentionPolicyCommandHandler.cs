/*
 * Updates a stored space default lifecycle release retention policy from a command. The handler
 * loads the policy by id and applies the requested strategy to it in place. It then runs the
 * license check on the changed policy, saves it, and returns it mapped to a resource. Only Forever
 * and Count are accepted.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention
{
    public class ModifyDefaultLifecycleReleaseRetentionPolicyCommandHandler(
        IDocumentStore<SpaceDefaultLifecycleReleaseRetentionPolicy, string> defaultDocumentStore,
        IDefaultRetentionPolicyLicenseChecker retentionPolicyLicenseChecker)
        : IHandleCommand<ModifyDefaultLifecycleReleaseRetentionPolicyCommand,
            ModifyDefaultLifecycleReleaseRetentionPolicyResponse>
    {
        public async Task<ModifyDefaultLifecycleReleaseRetentionPolicyResponse> Handle(
            ModifyDefaultLifecycleReleaseRetentionPolicyCommand command, CancellationToken cancellationToken)
        {
            var policy = await defaultDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            var policyType = command.Strategy.ToReleaseRetentionPolicyType();
            switch (policyType)
            {
                case ReleaseRetentionPolicyType.Forever:
                    policy.KeepForever();
                    break;

                case ReleaseRetentionPolicyType.Count:
                    // Count needs both a quantity and a unit, for example 3 with unit Days. The
                    // unit string is parsed into the resource RetentionUnit enum and then
                    // converted to the model's policy unit.
                    if (command.QuantityToKeep == null)
                        throw new DomainException($"QuantityToKeep must be provided when using strategy Count");
                    if (command.Unit == null)
                        throw new DomainException($"Unit must be provided when using strategy Count");

                    policy.KeepCount(command.QuantityToKeep.Value,
                        command.Unit.Value.ToEnum<Octopus.Core.Resources.RetentionUnit>().ToRetentionPolicyUnit());
                    break;

                // Default is refused for the space default policy itself, and this happens before
                // anything is saved.
                case ReleaseRetentionPolicyType.Default:
                    throw new DomainException(
                        "The default policy may not have a policy of type Default. That doesn't make sense!");

                // Any other policy type also ends in a DomainException, which leaves the stored
                // policy unchanged.
                default:
                    throw new DomainException($"Could not update policy with type {policyType}.");
            }

            // The check runs after the change and before Update, so a change the license forbids
            // throws a DomainException and is never saved.
            retentionPolicyLicenseChecker.Check(policy);
            await defaultDocumentStore.Update(policy, cancellationToken);

            return new ModifyDefaultLifecycleReleaseRetentionPolicyResponse(policy.ToReleaseRetentionResource());
        }
    }
}
