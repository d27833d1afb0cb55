/*
 * Handles modification of a git credential by passing the bound command to the mediator and
 * returning its response object unchanged.
 */
#nullable enable
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitCredentials.MessageContracts;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.GitCredentials;

public class ModifyGitCredentialController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyGitCredentialController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The unversioned and /v1 PUT routes share this action, so both return the same
    /// ModifyGitCredentialResponse.
    /// </summary>
    [HttpPut("git-credentials/{id}")]
    [HttpPut("git-credentials/{id}/v1")]
    public async Task<ModifyGitCredentialResponse> ModifyGitCredential(ModifyGitCredentialCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
