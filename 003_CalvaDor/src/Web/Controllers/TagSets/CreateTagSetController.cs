/*
 * Creates a tag set through the mediator and answers 201 Created with the new resource. The
 * resource's Self link becomes the Location.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class CreateTagSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateTagSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("tagsets")]
        public async Task<CreatedResult<TagSetResource>> CreateTagSet(CreateTagSetCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateTagSetCommand, CreateTagSetResponse>(command, cancellationToken);
            // Url.Content turns an app-relative path starting with "~" into one based on the
            // request's path base; any other string is returned unchanged.
            return Created<TagSetResource>(Url.Content(response.Resource.Links["Self"].ToString()), response.Resource);
        }
    }
}
