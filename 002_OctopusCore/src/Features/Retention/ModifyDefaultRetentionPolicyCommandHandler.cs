/*
 * Routes a generic modify default retention policy command through the mediator to the handler for
 * its concrete command type, and returns that handler's response. A command of any other type
 * throws a DomainException.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Retention
{
    public class ModifyDefaultRetentionPolicyCommandHandler(IMediator mediator) : IHandleCommand<ModifyDefaultRetentionPolicyCommand, ModifyDefaultRetentionPolicyResponse>
    {
        public async Task<ModifyDefaultRetentionPolicyResponse>  Handle(ModifyDefaultRetentionPolicyCommand command, CancellationToken cancellationToken)
        {
            // Each case passes the command with its own command and response type arguments, so
            // the mediator resolves the specific handler, such as the machine package cache
            // handler, rather than this one again.
            switch(command)
            {
                case ModifyDefaultMachinePackageCacheCommand machinePackageCache:
                    return await mediator.Do<ModifyDefaultMachinePackageCacheCommand, ModifyDefaultRetentionPolicyResponse>(machinePackageCache, cancellationToken);
                case ModifyDefaultLifecycleTentacleRetentionPolicyCommand lifecycleTentacleRetentionPolicy:
                    return await mediator.Do<ModifyDefaultLifecycleTentacleRetentionPolicyCommand, ModifyDefaultLifecycleTentacleRetentionPolicyResponse>(lifecycleTentacleRetentionPolicy, cancellationToken);
                case ModifyDefaultLifecycleReleaseRetentionPolicyCommand lifecycleReleaseRetentionPolicy:
                    return await mediator.Do<ModifyDefaultLifecycleReleaseRetentionPolicyCommand, ModifyDefaultLifecycleReleaseRetentionPolicyResponse>(lifecycleReleaseRetentionPolicy, cancellationToken);
                case ModifyDefaultRunbookRetentionPolicyCommand runbookRetentionPolicy:
                    return await mediator.Do<ModifyDefaultRunbookRetentionPolicyCommand, ModifyDefaultRetentionPolicyResponse>(runbookRetentionPolicy, cancellationToken);
                // This is reached for the base command or for any subtype not listed above.
                default:
                    throw new DomainException("The provided retention type is unsupported");
            }
        }
    }
}
