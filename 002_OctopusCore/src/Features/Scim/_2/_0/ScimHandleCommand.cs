/*
 * Base class for SCIM command handlers that checks provider configuration before any command runs.
 * Handle first asks the configuration to confirm that SCIM is enabled and licensed for the
 * command's identity provider, and only then awaits the subclass's HandleCore. In the
 * configuration shown in this document, a failed check throws, so HandleCore is never reached
 * through Handle.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0
{
    public abstract class ScimHandleCommand<TCommand, TResponse> : IHandleCommand<TCommand, TResponse>
        where TCommand : IScimCommand, ICommand<TCommand, TResponse>
    {
        private IScimProviderConfiguration scimProviderConfiguration;

        public abstract Task<TResponse> HandleCore(TCommand command, CancellationToken cancellationToken);

        protected ScimHandleCommand(IScimProviderConfiguration scimProviderConfiguration)
        {
            this.scimProviderConfiguration = scimProviderConfiguration;
        }

        public async Task<TResponse> Handle(TCommand command, CancellationToken cancellationToken)
        {
            scimProviderConfiguration.EnsureScimIsEnabledForProvider(command.IdentityProvider);

            return await HandleCore(command, cancellationToken);
        }
    }
}
