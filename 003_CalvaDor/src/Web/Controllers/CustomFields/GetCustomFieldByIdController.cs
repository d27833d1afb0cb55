/*
 * Exposes a GET endpoint that returns one custom field, looked up by the id route segment, through
 * a mediator request.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace CalvaDor.Web.Controllers.CustomFields
{
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class GetCustomFieldByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCustomFieldByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only the Resource of the response is returned. Any other data on the response object
        /// stays on the server.
        /// </summary>
        [HttpGet("customfields/{id}")]
        public async Task<CustomFieldResource> GetCustomFieldById(GetCustomFieldByIdRequest request,
            CancellationToken cancellationToken) => (await mediator.Request(request, cancellationToken)).Resource;
    }
}
