/*
 * Returns scoped project template values for a project, filtered by tags, tenants and
 * environments. It forwards the bound request to the mediator and returns the response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetScopedProjectTemplateValuesForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetScopedProjectTemplateValuesForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Carries the same three comma-delimited filter names as the unscoped project-templates
        /// endpoint. Only the route segment and the request and response types differ.
        /// </summary>
        [HttpGet("projects/{projectId}/scoped-project-templates")]
        public async Task<GetScopedProjectTemplateValuesForProjectBffResponse> GetScopedProjectTemplateValuesForProjectBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetScopedProjectTemplateValuesForProjectBffRequest.FilterByTags), nameof(GetScopedProjectTemplateValuesForProjectBffRequest.FilterByTenants),
                nameof(GetScopedProjectTemplateValuesForProjectBffRequest.FilterByEnvironments))]
            GetScopedProjectTemplateValuesForProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetScopedProjectTemplateValuesForProjectBffRequest, GetScopedProjectTemplateValuesForProjectBffResponse>(request, cancellationToken);
    }
}
