/*
 * Overwrites a stored user's SCIM attributes with the full set sent in a replace request and
 * returns the resulting SCIM user. Unlike a patch, every field comes from the request. The
 * provider identity's external id, display name and email claims are written even when the request
 * leaves them empty, and a new internal modify command is built from the request values rather
 * than from the existing user. The command goes through the mediator, duplicate-user errors become
 * 409 responses, and the reply is built from the user the mediator returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Features.Scim.Metrics;
using Octopus.Core.Features.Users;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Scim._2._0
{
    internal class ReplaceUserCommandHandler : ScimHandleCommand<ReplaceUserCommand, ReplaceUserResponse>
    {
        private IMediator mediator;
        private IDocumentStore<Model.Users.User, UserId> userDocumentStore;
        private IScimApiMetricCollector apiMetricCollector;

        public ReplaceUserCommandHandler(IMediator mediator, IDocumentStore<Model.Users.User, UserId> userDocumentStore, IScimProviderConfiguration scimProviderConfiguration, IScimApiMetricCollector apiMetricCollector)
            : base(scimProviderConfiguration)
        {
            this.mediator = mediator;
            this.userDocumentStore = userDocumentStore;
            this.apiMetricCollector = apiMetricCollector;
        }

        public override async Task<ReplaceUserResponse> HandleCore(ReplaceUserCommand request, CancellationToken cancellationToken)
        {
            // Counted before the lookup or any validation, so failed requests are included.
            apiMetricCollector.IncrementReplaceRequestCount();

            //Azure Entra/Okta do not support usernames with multiple E-mail addresses
            var email = request.Emails?.GetEmailAddress();
            var user = await userDocumentStore.GetAsync(request.UserId, cancellationToken);
            var identities = user.Identities.ToList();

            var identityProviderName = request.IdentityProvider.Value;
            // Throws if more than one identity shares this provider name. When there is none, a
            // new one is appended, so the command always carries exactly one identity for the
            // provider.
            var identity = identities.SingleOrDefault(i => i.IdentityProviderName == identityProviderName);

            if (identity == null)
            {
                identity = new Octopus.Data.Model.User.Identity(identityProviderName);
                identities.Add(identity);
            }

            ReplaceExternalId(identity, request.ExternalId);
            ReplaceDisplayName(identity, request.DisplayName);
            // email is null when the request has no Emails collection, and it is still written, so
            // the claim follows the request.
            ReplaceEmailAddress(identity, email);

            // A null or whitespace-only display name is sent as an empty string, while the "dn"
            // claim above receives the raw request value; user name and Active are passed as
            // given.
            var modifyUserCommand = new ModifyUserInternalCommand(request.UserId, request.UserName, request.DisplayName.NullIfNullOrWhitespace() ?? string.Empty, request.Active)
            {
                EmailAddress = email,
                Identities = identities.ToArray()
            };

            Octopus.Data.Model.User.IUser createdUser;
            try
            {
                createdUser = await mediator.Do<ModifyUserInternalCommand, Octopus.Data.Model.User.IUser>(modifyUserCommand, cancellationToken);
            }
            catch (DomainException ex) when (ex.Message.StartsWith("This username has already been taken") || ex.Message.StartsWith("A user with a matching external login already exists"))
            {
                // Only the two duplicate-user message prefixes become 409 uniqueness errors; any
                // other DomainException propagates unchanged.
                throw new ScimException(ex.Message, HttpStatusCode.Conflict, ScimErrorType.Uniqueness);
            }

            var scimMeta = new ScimMeta(ScimUser.ResourceType, createdUser.Created, createdUser.LastModified, ScimV2Uris.User(request.IdentityProvider, createdUser.Id.Value));

            var emails = createdUser.GetScimEmails();
            var response = new ReplaceUserResponse(createdUser.Id.Value, createdUser.Username, scimMeta)
            {
                Active = createdUser.IsActive,
                DisplayName = createdUser.DisplayName,
                ExternalId = createdUser.GetScimExternalId(request.IdentityProvider),
                Emails = emails
            };

            return response;
        }

        private static void ReplaceExternalId(Octopus.Data.Model.User.Identity providerIdentity, string externalId)
        {
            // Not a patch, so the id is removed when no value is present
            providerIdentity.SetScimExternalId(externalId);
        }

        /// <summary>
        /// The display name is stored as a non-identifying claim, unlike the email claim below.
        /// </summary>
        private static void ReplaceDisplayName(Octopus.Data.Model.User.Identity providerIdentity, string newDisplayName)
        {
            providerIdentity.MergeClaim(
                key: "dn",
                value: newDisplayName,
                isIdentifyingClaim: false
            );
        }

        private static void ReplaceEmailAddress(Octopus.Data.Model.User.Identity providerIdentity, string newEmailAddress)
        {
            //Unlike other updates, if the email address is not present, we want to remove it from the identity (not just ignore it)
            providerIdentity.MergeClaim(
                key: "email",
                value: newEmailAddress,
                isIdentifyingClaim: true
            );
        }
    }
}
