/*
 * Updates a parent environment with an HTTP PUT and returns the modified resource that the
 * mediator produces.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ParentEnvironments;

public class ModifyParentEnvironmentController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyParentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route names its segment environmentId, whereas the sibling get and delete routes name
    /// theirs id.
    /// </summary>
    [HttpPut("parentEnvironments/{environmentId}")]
    public async Task<ModifyParentEnvironmentResponse> ModifyParentEnvironment(ModifyParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
