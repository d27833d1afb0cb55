/*
 * Handles a SCIM create-group request by creating a team through the mediator and mapping the new
 * team into a SCIM group response. Member references from the request become user ids and pass
 * through OmitTeamIdsWithScimWarning with the logger before being sent. The team is created with
 * an empty third collection. A domain error about referenced users that don't exist becomes a SCIM
 * bad-request error.
 */
using System.Net;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Teams;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;

public class CreateGroupCommandHandler : ScimHandleCommand<CreateGroupCommand, CreateGroupResponse>
{
    readonly ILogger logger;
    readonly IMediator mediator;
    readonly MetricsScimApiMetricCollector apiMetricCollector;

    public CreateGroupCommandHandler(
        ILogger logger,
        IMediator mediator,
        IScimProviderConfiguration scimProviderConfiguration,
        MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.logger = logger;
        this.mediator = mediator;
        this.apiMetricCollector = apiMetricCollector;
    }

    public override async Task<CreateGroupResponse> HandleCore(CreateGroupCommand command, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementCreateRequestCount();

        // A null Members list becomes an empty id set rather than a null. The same MemberUserIds
        // are reused for the response below, so the response lists the ids sent to the create
        // command, not ids read back from the team.
        var createTeamCommand = new CreateTeamCommand(
            command.DisplayName, 
            (command.Members?.Select(x => x.Id.ToUserId()) ?? Array.Empty<UserId>()).OmitTeamIdsWithScimWarning(logger).ToReferenceCollection(), 
            new NamedReferenceItemCollection());

        TeamResource createdTeamResource;
        try
        {
            createdTeamResource = (await mediator.Do<CreateTeamCommand, CreateTeamResponse>(createTeamCommand, cancellationToken)).Team;
        }
        catch (DomainException ex) when (ex.Message.StartsWith("One or more referenced users do not exist: "))
        {
            // The match is on message text. The message names the internal MemberUserIds property,
            // so it is rewritten to the SCIM attribute name Members before a 400 invalidValue
            // error is thrown. Other DomainExceptions propagate unchanged.
            throw new ScimException(ex.Message.Replace("MemberUserIds", "Members"), HttpStatusCode.BadRequest, ScimErrorType.InvalidValue);
        }

        // Both the created and last-modified timestamps take the new team's LastModifiedOn, so
        // they are equal in the response.
        var scimGroupMeta = new ScimMeta(
            ScimGroup.ResourceType,
            createdTeamResource.LastModifiedOn,
            createdTeamResource.LastModifiedOn,
            ScimV2Uris.Group(command.IdentityProvider, createdTeamResource.Id));

        // The member ids are sorted so the order in the response doesn't depend on the order the
        // client sent them in.
        var createGroupResponse = new CreateGroupResponse(createdTeamResource.Id.ToString(), createdTeamResource.Name, scimGroupMeta)
        {
            Members = createTeamCommand.MemberUserIds.Order().Select(x => new ScimUserWithIdOnly(x.Value)).ToList()
        };

        return createGroupResponse;
    }
}
