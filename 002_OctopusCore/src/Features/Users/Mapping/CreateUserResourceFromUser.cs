/*
 * Maps a user into a UserResource. Create copies the plain fields and turns null or empty strings
 * into empty strings. EnrichResource then adds the values that depend on context: whether this is
 * the principal's user, links to related routes, a display-name fallback, and the password-edit
 * flag for the concrete User type.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security;
using Octopus.Core.Util;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.Mapping
{
    class CreateUserResourceFromUser : ICreateUserResourceFromUser
    {
        readonly IOctopusPrincipalProvider principalProvider;

        public CreateUserResourceFromUser(
            IOctopusPrincipalProvider principalProvider
        )
        {
            this.principalProvider = principalProvider;
        }

        public UserResource Create(IUser source)
        {
            var metadata = source.GetMetadata();
            // The id comes from casting source to IId<UserId>, so a source that does not implement
            // that interface throws InvalidCastException.
            var resource = new UserResource
            {
                Id = ((Octopus.Data.Model.IId<UserId>)source).Id.Value,
                DisplayName = !string.IsNullOrEmpty(source.DisplayName) ? source.DisplayName : string.Empty,
                EmailAddress = !string.IsNullOrEmpty(source.EmailAddress) ? source.EmailAddress : string.Empty,
                Identities = source.Identities.Select(i => i.ToResource()).ToArray(),
                IsActive = source.IsActive,
                IsService = source.IsService,
                Username = !string.IsNullOrEmpty(source.Username) ? source.Username : string.Empty,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Created = source.Created
            };
            EnrichResource(source, resource);
            return resource;
        }

        void EnrichResource(IUser source, UserResource target)
        {
            var sourceId = ((Octopus.Data.Model.IId<UserId>)source).Id;
            // True only when the mapped user's id equals the UserId reported by the principal
            // provider.
            target.IsRequestor = sourceId == principalProvider.UserId;

            var systemScoped = Route.Api.ForSystem();
            var mixedScoped = Route.Api.ForMixed();

            // Most links fill the id key from sourceId, ApiKeys fills the userId key instead, and
            // AccessToken takes no values.
            target.Links = LinkCollection.Self(UrlTemplate.Resolve(systemScoped.Users.Get, new { id = sourceId }))
                .Add("Permissions", UrlTemplate.ResolvePartial(mixedScoped.UserPermissions.Index, new { id = sourceId }))
                .Add("PermissionsConfiguration", UrlTemplate.ResolvePartial(mixedScoped.UserPermissions.Configuration, new { id = sourceId }))
                .Add("Spaces", UrlTemplate.ResolvePartial(systemScoped.Users.Spaces, new { id = sourceId }))
                .Add("Teams", UrlTemplate.ResolvePartial(mixedScoped.UserTeams.Index, new { id = sourceId }))
                .Add("ApiKeys", UrlTemplate.ResolvePartial(systemScoped.UserApiKeys.Template, new { userId = sourceId }))
                .Add("RevokeSessions", UrlTemplate.ResolvePartial(systemScoped.Users.RevokeSessions, new { id = sourceId }))
                .Add("AccessToken", UrlTemplate.Resolve(systemScoped.AccessTokens.GenerateAccessToken, new { }));

            // The Avatar link is added only when the email address has non-whitespace content.
            if (!string.IsNullOrWhiteSpace(source.EmailAddress))
                target.Links.Add("Avatar", UrlTemplate.Resolve(Route.External.Users.Gravatar(source.EmailAddress), new { }));

            // This test is wider than the empty check in Create: a DisplayName of one space with
            // Username jdoe ends as jdoe, and if Username is empty too, DisplayName ends empty.
            if (string.IsNullOrWhiteSpace(target.DisplayName))
                target.DisplayName = target.Username;

            // CanPasswordBeEdited is set only for the concrete User type; for other IUser
            // implementations it is left as it was.
            if (source is Model.Users.User u)
                target.CanPasswordBeEdited = u.CanPasswordBeEdited;
        }
    }
}
