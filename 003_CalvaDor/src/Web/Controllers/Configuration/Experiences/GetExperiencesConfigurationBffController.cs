/*
 * Answers GET experiencesconfiguration by passing the bound request to the mediator's Request path
 * and returning the BFF response object whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Experiences.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.Experiences
{
    /// <summary>
    /// Derives from SystemScopedBffController instead of SystemScopedApiController, so whatever
    /// that base class sets up applies here rather than the API one.
    /// </summary>
    public class GetExperiencesConfigurationBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetExperiencesConfigurationBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("experiencesconfiguration")]
        public async Task<GetExperiencesConfigurationBffResponse> GetExperiencesConfigurationBff(GetExperiencesConfigurationBffRequest request, CancellationToken cancellationToken)
            => await mediator.Request<GetExperiencesConfigurationBffRequest, GetExperiencesConfigurationBffResponse>(request, cancellationToken);
    }
}
