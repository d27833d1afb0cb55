/*
 * Lists the authentication providers that support groups: the bound request goes through the
 * mediator, and the response's ExternalAuthenticationProviders are copied into a list for the
 * caller. The controller derives from SystemScopedApiController rather than a space-scoped base
 * and holds only the injected mediator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ExternalSecurityGroups.MessageContracts;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ExternalSecurityGroupProviders
{
    public class GetExternalSecurityGroupProvidersController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetExternalSecurityGroupProvidersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("externalsecuritygroupproviders")]
        public async Task<IReadOnlyList<AuthenticationProviderThatSupportsGroups>> GetExternalSecurityGroupProviders(
            GetExternalSecurityGroupProvidersRequest request, 
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetExternalSecurityGroupProvidersRequest, GetExternalSecurityGroupProvidersResponse>(request, cancellationToken);
            // ToList materializes the providers so the result fits the IReadOnlyList return type.
            return response.ExternalAuthenticationProviders.ToList();
        }
    }
}
