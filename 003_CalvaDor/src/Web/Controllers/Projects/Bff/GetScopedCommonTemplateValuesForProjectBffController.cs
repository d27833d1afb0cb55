/*
 * Returns scoped common template values for a project, filtered by tags, tenants and environments.
 * The bound request goes to the mediator and its response comes back unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetScopedCommonTemplateValuesForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetScopedCommonTemplateValuesForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike the unscoped common-templates endpoint, this one also lists FilterByEnvironments
        /// for comma-delimited support, matching the project-templates endpoints.
        /// </summary>
        [HttpGet("projects/{projectId}/scoped-common-templates")]
        public async Task<GetScopedCommonTemplateValuesForProjectBffResponse> GetScopedCommonTemplateValuesForProjectBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetScopedCommonTemplateValuesForProjectBffRequest.FilterByTags), nameof(GetScopedCommonTemplateValuesForProjectBffRequest.FilterByTenants),
                nameof(GetScopedCommonTemplateValuesForProjectBffRequest.FilterByEnvironments))]
            GetScopedCommonTemplateValuesForProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetScopedCommonTemplateValuesForProjectBffRequest, GetScopedCommonTemplateValuesForProjectBffResponse>(request, cancellationToken);
    }
}
