/*
 * Reorders the tag sets of the current space. The body is an ordered list of ids, which is paired
 * with the space id into a SortTagSetsCommand and sent through the mediator. Nothing comes back in
 * the body.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class SortTagSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        /// <summary>
        /// Lazy defers resolving the partition until Value is read inside SortTagSets, so
        /// constructing the controller does not resolve it.
        /// </summary>
        readonly Lazy<ISpacePartition> spacePartition;

        public SortTagSetsController(IMediator mediator, Lazy<ISpacePartition> spacePartition)
        {
            this.mediator = mediator;
            this.spacePartition = spacePartition;
        }

        [HttpPut("tagsets/sortorder")]
        [SwaggerOperation(OperationId = "SortTagSets",
            Description = "Takes an array of tag set IDs as the request body, uses the order of items in the array to sort the tag sets on the server. The ID of every tag set must be specified.")]
        public async Task SortTagSets([FromBody] IReadOnlyList<string> ids, CancellationToken cancellationToken)
        {
            // Array position becomes sort position: a body of ["TagSets-3","TagSets-1"] asks for
            // TagSets-3 first. The space id is read from the partition at call time, not taken
            // from the body.
            var command = new SortTagSetsCommand(spacePartition.Value.GetSpaceId(), ids);
            await mediator.Do<SortTagSetsCommand, SortTagSetsResponse>(command, cancellationToken);
        }
    }
}
