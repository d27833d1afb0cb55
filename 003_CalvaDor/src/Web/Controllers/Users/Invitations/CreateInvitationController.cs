/*
 * Creates a user invitation and answers with a created result. The location is the invitation's
 * Self link, and the body is the mediator's response itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.Invitations.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users.Invitations;

public class CreateInvitationController : MixedScopedApiController
{
    readonly IMediator mediator;

    public CreateInvitationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("users/invitations")]
    public async Task<CreatedResult<InvitationResource>> CreateInvitation(CreateInvitationCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // Url.Content resolves a link that begins with ~/ against the application base path and
        // leaves other links unchanged.
        return Created(Url.Content(response.Links["Self"].ToString()), response);
    }
}
