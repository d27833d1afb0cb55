/*
 * Registers the system-scoped HTTP routes for users: sign-in, sign-out and registration, the
 * current user, per-user spaces and authentication details, and create, read, update, delete and
 * listing. Most routes hand off to a dedicated action class through CustomAction, typed by the
 * resource it returns, while plain loads, deletes and lists reuse the base module's generic
 * builders. Only the three account-entry routes call AllowAnonymousAccess. Every route that takes
 * a user ID in its path also attaches PreventUnauthorizedAccessToOtherUsers, naming the capture it
 * checks.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions.Users;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class UsersNancyModule : OctopusNancyModule
    {
        public UsersNancyModule()
            : base(RouteScoping.System)
        {
            // AllowAnonymousAccess is needed here because a caller reaching login or register has
            // no session yet.
            Post["/users/login"] = () => CustomAction<UserResource, UserLoginAction>()
                .WithDescription("Authenticates a user and returns a response with a cookie for the current user. This cookie can be submitted with future requests to avoid re-authentication.")
                .AllowAnonymousAccess();

            // The rule also invalidates the cached principal for this user, keeping that cache in
            // step with the revoked session.
            Post["/users/logout"] = () => CustomAction<UserResource, UserLogoutAction>()
                .WithDescription("Revokes the authentication cookie from the current session.")
                .WithRule(new PrincipalCacheIsInvalidatedForTheUser())
                .AllowAnonymousAccess();

            Post["/users/register"] = () => CustomAction<UserResource, UserRegisterAction>()
                .WithDescription(
                    "Registers a new user and responds with an authentication cookie. Unless the first administrator user is being registered, an invitation code must be provided.")
                .AllowAnonymousAccess();

            // The literal segments me, all, authentication, identity-metadata and external-search
            // outrank the {id} capture in Nancy's route matching, so none of them is taken as a
            // user ID.
            Get["/users/me"] = () => CustomAction<UserResource, UserGetCurrentAction>()
                .WithDescription("Gets information about the current user.");

            Get["/users/{id}/spaces"] = () => CustomAction<SpaceResource, UserGetSpacesAction>()
                .WithDescription("Gets a list of spaces available to the current authenticated user only.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("id"));

            // Unlike the routes that take a user ID, create attaches no rule of its own here.
            Post["/users"] = () => CustomAction<UserResource, UserCreateAction>()
                .WithDescription("Creates a new user.");

            // The rule's argument names the route capture that holds the target user, so it must
            // match the {id} segment of the path.
            Get["/users/{id}"] = () => this
                .Load<User, UserResource>()
                .WithDescription("Gets a single user by ID.")
                .IncludesDynamicContent()
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("id"));

            Put["/users/{id}"] = () => CustomAction<UserResource, UserUpdateAction>()
                .WithDescription("Modifies an existing user.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("id"));

            Delete["/users/{id}"] = () => this
                .DeleteOnBackground<User, UserResource>()
                .WithDescription("Delete an existing user.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("id"));

            Get["/users"] = () => this
                .Index<User, UserResource>("Username", false)
                .WithDescription("Lists all of the users in the current Octopus Deploy instance, from all teams. The results will be sorted alphabetically by username.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchUsersByFilterRule())
                .WithLinkTemplate((UserRoutes r) => r.Index);

            Get["/users/all"] = () => this
                .ListAll<User, UserResource>("Username")
                .WithDescription("Lists all of the users in the supplied Octopus Deploy Space. The results will be sorted alphabetically by `Username`.");

            // The question mark makes userId an optional capture, so this route also matches
            // /users/authentication with no ID. The rule reads that capture and gets an extra true
            // argument that the other routes omit.
            Get["/users/authentication/{?userId}"] = () => CustomAction<UserAuthenticationResource, UserAuthenticationResponder>()
                .WithDescription("Provides the details of the enabled authentication providers and whether the current user can edit logins for the given user.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers("userId", true));

            Get["/users/identity-metadata"] = () => CustomAction<UserIdentityMetadataResource, UserIdentityMetadataAction>()
                .WithDescription("Gets the metadata to describe the claims/fields used by authentication providers that support identities.");

            Get["/users/external-search"] = () => CustomAction<UserExternalSearchActionResource, UserExternalSearchAction>()
                .WithDescription("Searches for users, using the authentication providers.");
        }
    }
}
