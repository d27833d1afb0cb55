/*
 * Updates a user's profile from a posted UserResource, either for the caller's own account or for
 * another user. The checks run in a fixed order: a body is present, the model is valid, the user
 * is not deactivating themselves and the email is unique apart from this user. Next, non-admins
 * editing their own logins are blocked unless self-service identity editing is enabled. The
 * resource is then mapped onto the stored user and external groups are refreshed. After that come
 * the password rules and the identity checks. Only then is a profile event written, for other
 * users only, and the injected transaction updated and committed. Each rejection uses one of the
 * bad-request registrations declared at the top.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Mappers;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Conventions;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserUpdateAction : CustomActionWithIdResponder<UserUpdateAction>
    {
        /// <summary>
        /// Every response this action can give is registered once per type here, and
        /// ExecuteRegistered returns only through these.
        /// </summary>
        static readonly OctopusJsonRegistration<UserResource> UserRegistration = RegisterReturnedResponse<UserResource>(HttpStatusCode.OK);
        static readonly InvalidModelRegistration InvalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        static readonly BadRequestRegistration CannotDeactiveOwnAccountRegistration = RegisterBadRequest("You cannot deactivate your own account.");
        static readonly BadRequestRegistration EmailNotAvailable = RegisterBadRequest("Your email address is not available.");
        static readonly BadRequestRegistration PasswordCannotBeSetRegistration = RegisterBadRequest("Passwords cannot be set for service user accounts.");
        static readonly BadRequestRegistration ExistingIdentity = RegisterBadRequest("A user with a matching external login already exists.");
        static readonly BadRequestRegistration DuplicateIdentity = RegisterBadRequest("You cannot add multiple logins for the same identity provider.");
        static readonly BadRequestRegistration IdentityEditNotAllowed = RegisterBadRequest("Your Octopus administrators have disabled the ability to edit your own logins.");
        static readonly BadRequestRegistration NoRequestBody = RegisterBadRequest("No request body was supplied.");

        /// <summary>
        /// The transaction is injected rather than opened here. Every read and the final Update and
        /// Commit share it.
        /// </summary>
        readonly IOctopusRelationalTransaction transaction;
        readonly IEventStore eventStore;
        readonly IOctopusUserStore userStore;
        readonly IUserGroupCollator userGroupCollator;
        readonly Lazy<IOctopusAuthenticationConfigurationStore> authenticationConfigurationStore;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public UserUpdateAction(IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            IOctopusUserStore userStore,
            IUserGroupCollator userGroupCollator,
            Lazy<IOctopusAuthenticationConfigurationStore> authenticationConfigurationStore,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.userStore = userStore;
            this.userGroupCollator = userGroupCollator;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The id match ignores case, so "Users-1" and "users-1" both count as updating
            // yourself.
            var isUpdatingSelf = id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase);

            var maybeResource = BindAndValidate<UserResource>();
            if (maybeResource.None()) return NoRequestBody.Response();
            var resource = maybeResource.Value;

            if (!ModelValidationResult.IsValid) return InvalidModelRegistration.Response(ModelValidationResult);
            if (!resource.IsActive && isUpdatingSelf) return CannotDeactiveOwnAccountRegistration.Response();
            // The id is passed so that the user's own current email doesn't count as taken.
            if (!transaction.AsUserWithAllPermissions().IsEmailAddressEmptyOrUnique(resource.EmailAddress, id))
                return EmailNotAvailable.Response();

            var user = transaction.LoadRequired<User>(id);

            // Any one of the three permissions counts as admin for the identity-editing rule
            // below.
            var principalIsSystemAdmin = singlePartitionPrincipal.IsAuthorizedFor(Permission.ConfigureUsers) || 
                                         singlePartitionPrincipal.IsAuthorizedFor(Permission.ConfigureTeams) || 
                                         singlePartitionPrincipal.IsAuthorizedFor(Permission.AdministerSystem);

            //We want to prevent updating identities for regular users (i.e. not service account users, not system admins) if the ServerConfiguration hasn't been updated to allow it
            var identitiesHaveChanged = user.Identities.Count != resource.Identities.Length || user.Identities.Any(ui => !resource.Identities.Any(ui.Equals));
            // Example: stored identities [A, B] and posted [A, C] give equal counts, but B has no
            // match in the posted list, so the identities have changed. The authentication
            // configuration store is lazy, so it is only resolved when the first three conditions
            // hold.
            if (isUpdatingSelf && !principalIsSystemAdmin && identitiesHaveChanged && !authenticationConfigurationStore.Value.GetIsSelfServiceIdentityEditingEnabled())
            {
                return IdentityEditNotAllowed.Response();
            }

            // The posted values are copied onto the loaded user first. The checks below therefore
            // see the new identities and service flag.
            ResourceMapper.ApplyToExisting(resource, user);
            
            // The external group refresh is cancelled after two minutes. The token source is
            // disposed once the call returns.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                userGroupCollator.UpdateExternalSecurityGroupsIfRequired(user, cancellationTokenSource.Token);
            }

            // A blank password leaves the current one unchanged. A non-blank password on a service
            // account is rejected instead of set.
            if (!String.IsNullOrWhiteSpace(resource.Password))
            {
                if (user.IsService) return PasswordCannotBeSetRegistration.Response();
                user.SetPassword(resource.Password);
            }

            // Each identity is looked up through the user store, and it fails only when a
            // different user id already owns it.
            if (user.Identities.Any(i => IdentityExistsForAnotherUser(transaction, user.Id, i))) return ExistingIdentity.Response();
            // Example: two identities sharing one IdentityProviderName are rejected, even if their
            // other details differ.
            if (user.Identities.Any(i => user.Identities.Any(x => i != x && i.IdentityProviderName == x.IdentityProviderName))) return DuplicateIdentity.Response();

            // Changes to another user's profile are recorded as an event run as system. Edits to
            // your own profile record no event.
            if (!isUpdatingSelf)
            {
                //updating another user
                eventStore.Store(transaction.AsSystemRunner(),
                    Event.Build(EventCategory.Modified)
                        .AppendReference(user.Username, user.Id).Append("'s profile was changed"),
                    user);
            }
            // The update and commit run only after every check has passed.
            transaction.Update(user);
            transaction.Commit();
            var userResource = ResourceMapper.ConvertTo<UserResource>(user, ResourceMapperMode.OnlyInclude);
            return UserRegistration.ReturnOctopusJson(this, userResource);
        }

        /// <summary>
        /// Returns true only when the identity belongs to a user whose Id differs from userId. An
        /// identity with no owner, or owned by this user, returns false.
        /// </summary>
        private bool IdentityExistsForAnotherUser(IOctopusRelationalTransaction transaction, string userId, Identity identity)
        {
            var userFound = userStore.GetByIdentity(identity, transaction);
            return userFound != null && userFound.Id != userId;
        }
    }
}
