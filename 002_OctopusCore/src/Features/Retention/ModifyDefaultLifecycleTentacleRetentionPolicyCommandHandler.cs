/*
 * Updates a stored space default lifecycle tentacle retention policy from a command. It loads the
 * policy by id, applies Forever or Count to it in place, saves it, and returns the resource built
 * from the changed policy. Unlike the release handler, no license check runs before saving.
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
    public class ModifyDefaultLifecycleTentacleRetentionPolicyCommandHandler
        : IHandleCommand<ModifyDefaultLifecycleTentacleRetentionPolicyCommand,
            ModifyDefaultLifecycleTentacleRetentionPolicyResponse>
    {
        /// <summary>
        /// The store is typed to the tentacle policy model, so the loaded document can be changed
        /// and saved without casting.
        /// </summary>
        private readonly IDocumentStore<SpaceDefaultLifecycleTentacleRetentionPolicy, string> defaultDocumentStore;

        public ModifyDefaultLifecycleTentacleRetentionPolicyCommandHandler(
            IDocumentStore<SpaceDefaultLifecycleTentacleRetentionPolicy, string> defaultDocumentStore)
        {
            this.defaultDocumentStore = defaultDocumentStore;
        }

        public async Task<ModifyDefaultLifecycleTentacleRetentionPolicyResponse> Handle(
            ModifyDefaultLifecycleTentacleRetentionPolicyCommand command, CancellationToken cancellationToken)
        {
            var policy = await defaultDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            // Both Default and unrecognised types throw a DomainException before any write, so the
            // stored policy stays as it was.
            var policyType = command.Strategy.ToTentacleRetentionPolicyType();
            switch (policyType)
            {
                case TentacleRetentionPolicyType.Forever:
                    policy.KeepForever();
                    break;

                // Count needs QuantityToKeep and Unit together. The unit text is parsed into the
                // resource RetentionUnit enum and then converted to the model's unit, so
                // QuantityToKeep 5 with Unit Days becomes KeepCount with 5 and the days unit.
                case TentacleRetentionPolicyType.Count:
                    if (command.QuantityToKeep == null)
                        throw new DomainException($"QuantityToKeep must be provided when using strategy Count");
                    if (command.Unit == null)
                        throw new DomainException($"Unit must be provided when using strategy Count");

                    policy.KeepCount(command.QuantityToKeep.Value,
                        command.Unit.Value.ToEnum<Octopus.Core.Resources.RetentionUnit>().ToRetentionPolicyUnit());
                    break;

                case TentacleRetentionPolicyType.Default:
                    throw new DomainException(
                        "The default policy may not have a policy of type Default. That doesn't make sense!");

                default:
                    throw new DomainException($"Could not update policy with type {policyType}.");
            }

            // Update receives the same instance that was changed, and the response maps that
            // instance, so the response reflects what was just stored.
            await defaultDocumentStore.Update(policy, cancellationToken);

            return new ModifyDefaultLifecycleTentacleRetentionPolicyResponse(policy.ToLifecycleTentacleRetentionResource());
        }
    }
}
