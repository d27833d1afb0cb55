/*
 * Tells the caller whether an external login was started by asking each registered login-parameter
 * handler to inspect the encoded query string. The first handler that answers true supplies its
 * identity provider name. If none does, an empty resource is returned, with WasLoginInitiated
 * false.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Authentication.MessageContracts;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Authentication
{
    public class CheckLoginInitiatedCommandHandler : IHandleCommand<CheckLoginInitiatedCommand, CheckLoginInitiatedResponse>
    {
        readonly System.Collections.Generic.IEnumerable<ICanHandleLoginParameters> loginParameterHandlers;

        public CheckLoginInitiatedCommandHandler(System.Collections.Generic.IEnumerable<ICanHandleLoginParameters> loginParameterHandlers)
        {
            this.loginParameterHandlers = loginParameterHandlers;
        }

        public async Task<CheckLoginInitiatedResponse> Handle(CheckLoginInitiatedCommand command, CancellationToken cancellationToken)
        {
            // The work is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;

            var resource = new LoginInitiatedResource();

            // A null answer from a handler counts as false through GetValueOrDefault. Because the
            // query is lazy, handlers after the first match are not asked.
            var handler = loginParameterHandlers.Where(x => x.WasExternalLoginInitiated(command.EncodedQueryString).GetValueOrDefault()).Select(x => x.IdentityProviderName).FirstOrDefault();
            if (handler != null)
            {
                resource = new LoginInitiatedResource(handler);
            }

            return new CheckLoginInitiatedResponse(resource);
        }
    }
}
