/*
 * Updates a tag set: the command is bound from the PUT request and sent through the mediator. The
 * updated Resource from the response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class ModifyTagSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyTagSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("tagsets/{id}")]
        public async Task<TagSetResource> ModifyTagSet(ModifyTagSetCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyTagSetCommand, ModifyTagSetResponse>(command, cancellationToken);
            // Only Resource reaches the client; any other members of the response stay on the
            // server.
            return response.Resource;
        }
    }
}
