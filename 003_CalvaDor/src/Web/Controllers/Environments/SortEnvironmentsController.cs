/*
 * Reorders a space's environments on PUT environments/sortorder. The body is a list of environment
 * IDs. The action pairs that list with the space ID from the space partition and sends a
 * SortEnvironmentsCommand through the mediator's Do call, returning no body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Environments;

public class SortEnvironmentsController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;
    /// <summary>
    /// Lazy defers resolving the space partition until the action reads Value, so constructing the
    /// controller does not create it.
    /// </summary>
    readonly Lazy<ISpacePartition> spacePartition;

    public SortEnvironmentsController(IMediator mediator, Lazy<ISpacePartition> spacePartition)
    {
        this.mediator = mediator;
        this.spacePartition = spacePartition;
    }

    [HttpPut("environments/sortorder")]
    [SwaggerOperation(OperationId = "sortEnvironments", Description = "Takes an array of environment IDs as the request body, uses the order of items in the array to sort the environments on the server. The ID of every environment must be specified.")]
    public async Task SortEnvironments([FromBody] IReadOnlyList<DeploymentEnvironmentId> environmentIds, CancellationToken cancellationToken)
    {
        // Example: a body of [Environments-3, Environments-1] becomes a command whose array keeps
        // that order. ToArray copies the list into a new array.
        var command = new SortEnvironmentsCommand(spacePartition.Value.GetSpaceId(), environmentIds.ToArray());
        await mediator.Do<SortEnvironmentsCommand, SortEnvironmentsResponse>(command, cancellationToken);
    }
}
