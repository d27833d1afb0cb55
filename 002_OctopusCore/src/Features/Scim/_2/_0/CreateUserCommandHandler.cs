/*
 * Handles a SCIM create-user request. It picks the identity creator registered for the request's
 * identity provider, builds an identity from the user name, display name and primary email, and
 * tags it with the SCIM external id. It then creates the user through the mediator. Username and
 * external-identity clashes, reported as domain errors, become SCIM 409 uniqueness errors. The
 * created user is mapped into a SCIM user response with meta, active flag, external id and emails.
 */
using System.Net;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.OpenIDConnect.Common.Identities;
using CalvaDor.Extensibility.Mediator;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;
using CreateUserCommand = Octopus.Core.Features.Scim._2._0.MessageContracts.CreateUserCommand;

public class CreateUserCommandHandler : ScimHandleCommand<CreateUserCommand, CreateUserResponse>
{
    readonly IMediator mediator;
    readonly MetricsScimApiMetricCollector apiMetricCollector;
    private readonly IEnumerable<IIdentityCreator> identityCreators;

    public CreateUserCommandHandler(
        IMediator mediator,
        IEnumerable<IIdentityCreator> identityCreators,
        IScimProviderConfiguration scimProviderConfiguration,
        MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.mediator = mediator;
        this.apiMetricCollector = apiMetricCollector;
        this.identityCreators = identityCreators;
    }

    public override async Task<CreateUserResponse> HandleCore(CreateUserCommand command, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementCreateRequestCount();

        // This is null when the request has no Emails, and then both the identity and the internal
        // command get a null email address.
        var primaryEmailAddress = command.Emails?.GetEmailAddress();
        // Single throws unless exactly one IIdentityCreator has a ProviderName equal to the
        // request's provider, so none or two matches both fail the request.
        var createIdentity = identityCreators.Single(x => x.ProviderName == command.IdentityProvider.Value);
        
        var identity = createIdentity.Create(new UserResource
        {
            Username = command.UserName,
            DisplayName = command.DisplayName,
            EmailAddress = primaryEmailAddress
        });
        // The external id is set on the identity before the identity goes into the internal
        // command, so it is part of the user's creation rather than a later update.
        identity.SetScimExternalId(command.ExternalId);

        // Because of the trailing ?? "", any null result from NullIfNullOrWhitespace is passed as
        // an empty string, so the internal command never gets a null display name.
        var internalCommand = new CreateUserInternalCommand(command.UserName, command.DisplayName.NullIfNullOrWhitespace() ?? "", command.Active)
        {
            EmailAddress = primaryEmailAddress,
            Identities = [identity]
        };

        IUser createdUser;
        try
        {
            createdUser = await mediator.Do<CreateUserInternalCommand, IUser>(internalCommand, cancellationToken);
        }
        catch (DomainException ex) when (ex.Message.StartsWith("This username has already been taken") || ex.Message.StartsWith("A user with a matching external identity already exists."))
        {
            // We match on the actual message string, because we throw these exceptions from too many places to be able to share the same DomainException.Id
            throw new ScimException(ex.Message, HttpStatusCode.Conflict, ScimErrorType.Uniqueness);
        }

        // The created and last-modified times both come from the new user's Created value.
        var scimUserMeta = new ScimMeta(
            ScimUser.ResourceType,
            createdUser.Created,
            createdUser.Created,
            ScimV2Uris.User(command.IdentityProvider, createdUser.Id.Value));

        // Every field here is read from the user the mediator returned, not copied from the
        // request, so the response shows what the create step stored.
        var createUserResponse = new CreateUserResponse(createdUser.Id.Value, createdUser.Username, scimUserMeta)
        {
            Active = createdUser.IsActive,
            DisplayName = createdUser.DisplayName,
            ExternalId = createdUser.GetScimExternalId(command.IdentityProvider),
            Emails = createdUser.GetScimEmails()
        };

        return createUserResponse;
    }
}
