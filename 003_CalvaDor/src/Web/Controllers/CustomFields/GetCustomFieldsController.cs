/*
 * Exposes a GET endpoint that returns a page of custom fields by sending the bound request to the
 * mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Features.TagSets;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace CalvaDor.Web.Controllers.CustomFields
{
    [FeatureToggle(typeof(ExtendedTagSetsFeatureToggle))]
    public class GetCustomFieldsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCustomFieldsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The PaginatedCollection is passed through as the handler built it, so the page contents
        /// and paging data reach the client unchanged. For the full unpaged list, see the
        /// customfields/all endpoint.
        /// </summary>
        [HttpGet("customfields")]
        public async Task<PaginatedCollection<CustomFieldResource>> GetCustomFields(GetCustomFieldsRequest request,
            CancellationToken cancellationToken) => (await mediator.Request(request, cancellationToken)).Resources;
    }
}
