/*
 * Answers a request for the OpenID discovery document by asking the injected provider for the
 * configuration and mapping it to the response contract.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.OpenIdConfigurations.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.OpenIdConfigurations
{
    public class GetOpenIdConfigurationRequestHandler : IHandleRequest<GetOpenIdConfigurationRequest, GetOpenIdConfigurationResponse>
    {
        readonly IOpenIdConfigurationProvider openIdConfigurationProvider;

        public GetOpenIdConfigurationRequestHandler(IOpenIdConfigurationProvider openIdConfigurationProvider)
        {
            this.openIdConfigurationProvider = openIdConfigurationProvider;
        }

        public async Task<GetOpenIdConfigurationResponse> Handle(GetOpenIdConfigurationRequest request, CancellationToken cancellationToken)
        {
            // No real asynchronous work happens here, so the task completes synchronously.
            await Task.CompletedTask;
            // No issuer argument is passed, so the provider uses the issuer from the access token
            // configuration.
            return openIdConfigurationProvider.GetOpenIdConfiguration().ToGetOpenIdConfigurationResponse();
        }
    }
}
