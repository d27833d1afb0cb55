/*
 * Answers a SCIM request for one user. It counts the request, fetches the user by id through the
 * mediator, and maps it into a SCIM user response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Scim.Metrics;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Scim._2._0;

internal class GetUserCommandHandler(IMediator mediator, IScimProviderConfiguration scimProviderConfiguration, IScimApiMetricCollector apiMetricCollector) : ScimHandleCommand<GetUserCommand, GetUserResponse>(scimProviderConfiguration)
{
    private readonly IMediator mediator = mediator;
    private readonly IScimApiMetricCollector apiMetricCollector = apiMetricCollector;

    public override async Task<GetUserResponse> HandleCore(GetUserCommand request, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementGetRequestCount();
        var user = await mediator.Request(new GetUserByIdInternalRequest(request.UserId), cancellationToken);
        // The created time comes from the user itself, while the last-modified time comes from its
        // metadata. The location URI is built from the request's identity provider and the user's
        // id.
        var scimMeta = new ScimMeta(ScimUser.ResourceType, user.Created, user.GetMetadata().LastModifiedOn, ScimV2Uris.User(request.IdentityProvider, user.Id.Value));
        
        // The external id is looked up for the request's identity provider, so the same user can
        // report a different externalId to each provider.
        return new GetUserResponse(user.Id.Value, user.Username, scimMeta)
        {
            DisplayName = user.DisplayName,
            Active = user.IsActive,
            ExternalId = user.GetScimExternalId(request.IdentityProvider),
            Emails = user.GetScimEmails()
        };
    }
}
