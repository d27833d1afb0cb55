/*
 * Fetches a single invitation by route id. The mediator's response is already the
 * InvitationResource, so nothing is unwrapped before it is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.Invitations.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users.Invitations;

public class GetInvitationByIdController : MixedScopedApiController
{
    readonly IMediator mediator;

    public GetInvitationByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The id segment is required, so users/invitations without an id does not match this template.
    /// </summary>
    [HttpGet("users/invitations/{id}")]
    public async Task<InvitationResource> GetInvitationById(GetInvitationByIdRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
