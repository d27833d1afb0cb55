/*
 * Handles a PUT that updates a project group by id, sending the bound command through the
 * mediator's Do and returning the ProjectGroup from its response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;
using Octopus.Core.Resources.Projects;

namespace CalvaDor.Web.Controllers.ProjectGroups;

public class ModifyProjectGroupController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public ModifyProjectGroupController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The await completes before ProjectGroup is read, so any handler exception escapes first.
    /// </summary>
    [HttpPut("projectgroups/{id}")]
    public async Task<ProjectGroupResource> ModifyProjectGroup(ModifyProjectGroupCommand command, CancellationToken cancellationToken)
        => (await mediator.Do<ModifyProjectGroupCommand, ModifyProjectGroupResponse>(command, cancellationToken)).ProjectGroup;
}
