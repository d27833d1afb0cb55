/*
 * Returns onboarding data for setting up ephemeral environments on a project, fetched by sending
 * the bound request to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments
{
    public class GetEphemeralEnvironmentsOnboardingDataBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetEphemeralEnvironmentsOnboardingDataBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This is the same path as the configure POST in the other controller, so the HTTP method
        /// alone decides whether a request reads this data or applies a configuration.
        /// </summary>
        [HttpGet("projects/{projectId}/ephemeral-environments/configure")]
        public async Task<GetEphemeralEnvironmentsOnboardingDataBffResponse> GetEphemeralEnvironmentsOnboardingDataBff(GetEphemeralEnvironmentsOnboardingDataBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
