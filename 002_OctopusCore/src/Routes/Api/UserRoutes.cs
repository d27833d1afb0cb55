/*
 * Holds the user API routes: listing and fetching users, login, logout and registration, the
 * current user, invitations, external search, identity metadata, authentication and session
 * revocation. Each property passes its relative template to RouteForApi on every read.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserRoutes()
        {
            routeBuilder = default;
        }

        public string Index => routeBuilder.RouteForApi("users{?skip,take,ids,filter,isServiceAccount}");
        public string Template => routeBuilder.RouteForApi("users{/id}{?skip,take,ids,filter,isServiceAccount}");
        public string Get => routeBuilder.RouteForApi("users/{id}");
        /// <summary>
        /// returnUrl is an optional query value, added only when supplied.
        /// </summary>
        public string Login => routeBuilder.RouteForApi("users/login{?returnUrl}");
        public string Logout => routeBuilder.RouteForApi("users/logout");
        public string Register => routeBuilder.RouteForApi("users/register");
        public string Me => routeBuilder.RouteForApi("users/me");
        public string Spaces => routeBuilder.RouteForApi("users/{id}/spaces");
        /// <summary>
        /// The {id} here names an invitation, not a user.
        /// </summary>
        public string GetInvitation => routeBuilder.RouteForApi("users/invitations/{id}");
        public string ExternalUserSearch => routeBuilder.RouteForApi("users/external-search{?partialName}");
        public string IdentityMetadata => routeBuilder.RouteForApi("users/identity-metadata");
        /// <summary>
        /// {/userId} is optional, so without a user id this expands to users/authentication alone.
        /// </summary>
        public string UserAuthentication => routeBuilder.RouteForApi("users/authentication{/userId}");
        public string RevokeSessions => routeBuilder.RouteForApi("users/{id}/revoke-sessions");
    }
}
