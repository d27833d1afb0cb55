/*
 * Returns project template values for one project, narrowed by tag, tenant and environment
 * filters. It hands the bound request to the mediator and returns the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetProjectTemplateValuesForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetProjectTemplateValuesForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// All three filter properties are named in the attribute, so each supports comma-delimited
        /// strings. The common-templates endpoint lists only tags and tenants.
        /// </summary>
        [HttpGet("projects/{projectId}/project-templates")]
        public async Task<GetProjectTemplateValuesForProjectBffResponse> GetProjectTemplateValuesForProjectBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetProjectTemplateValuesForProjectBffRequest.FilterByTags), nameof(GetProjectTemplateValuesForProjectBffRequest.FilterByTenants),
                nameof(GetProjectTemplateValuesForProjectBffRequest.FilterByEnvironments))]
            GetProjectTemplateValuesForProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetProjectTemplateValuesForProjectBffRequest, GetProjectTemplateValuesForProjectBffResponse>(request, cancellationToken);
    }
}
