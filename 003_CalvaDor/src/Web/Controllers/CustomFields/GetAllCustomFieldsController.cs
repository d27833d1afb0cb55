/*
 * Exposes a GET endpoint that sends the bound request to the mediator and returns every custom
 * field as a plain array.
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
    public class GetAllCustomFieldsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllCustomFieldsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// ASP.NET Core routing ranks the literal segment "all" above the {id} parameter of
        /// GetCustomFieldByIdController, so this path is never read as an id. Unlike
        /// GetCustomFields, the Resources here are an array with no paging data.
        /// </summary>
        [HttpGet("customfields/all")]
        public async Task<CustomFieldResource[]> GetAllCustomFields(GetAllCustomFieldsRequest request,
            CancellationToken cancellationToken) => (
            await mediator.Request(request, cancellationToken)).Resources;
    }
}
