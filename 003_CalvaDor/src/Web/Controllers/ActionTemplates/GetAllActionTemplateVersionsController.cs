using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates
{
    /// <summary>
    /// Lists every stored version of one action template as full resources. The BFF endpoint on the
    /// same route template returns only the version numbers.
    /// </summary>
    public class
        GetAllActionTemplateVersionsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllActionTemplateVersionsController(IMediator mediator) => this.mediator = mediator;

        /// <summary>
        /// Gets a resource of the action templates with the supplied ID.
        /// </summary>
        /// <param name="request">The API request.</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <returns>All the action template resources.</returns>
        [HttpGet("actiontemplates/{id}/versions")]
        public async Task<ActionTemplateResource[]> GetAllActionTemplateVersions(
            GetAllActionTemplateVersionsRequest request,
            CancellationToken cancellationToken)
        {
            // The id from the route is bound into the request. Whether an unknown id yields an
            // empty array or an error is up to the handler.
            var response = await mediator.Request(request, cancellationToken);

            return response.ActionTemplateResources;
        }
    }
}
