/*
 * Returns common template values for one project, filtered by tags and tenants. It hands the bound
 * request to the mediator and returns its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects.Bff
{
    public class GetCommonTemplateValuesForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetCommonTemplateValuesForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The attribute names FilterByTags and FilterByTenants for comma-delimited string support.
        /// FilterByEnvironments is not listed here, unlike the project-template and scoped
        /// endpoints.
        /// </summary>
        [HttpGet("projects/{projectId}/common-templates")]
        public async Task<GetCommonTemplateValuesForProjectBffResponse> GetCommonTemplateValuesForProjectBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetCommonTemplateValuesForProjectBffRequest.FilterByTags), nameof(GetCommonTemplateValuesForProjectBffRequest.FilterByTenants))]
            GetCommonTemplateValuesForProjectBffRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GetCommonTemplateValuesForProjectBffRequest, GetCommonTemplateValuesForProjectBffResponse>(request, cancellationToken);
    }
}
