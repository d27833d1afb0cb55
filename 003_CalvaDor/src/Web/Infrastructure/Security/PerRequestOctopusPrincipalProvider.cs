/*
 * Exposes the identity of the principal on the current HTTP request, falling back to the system
 * user's id and name when there is no request or its User is not an OctopusPrincipal.
 */
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class PerRequestOctopusPrincipalProvider : IOctopusPrincipalProvider
    {
        readonly IHttpContextAccessor contextAccessor;

        public PerRequestOctopusPrincipalProvider(IHttpContextAccessor contextAccessor)
        {
            this.contextAccessor = contextAccessor;
        }

        OctopusPrincipal? CurrentPrincipal => contextAccessor.HttpContext?.User as OctopusPrincipal;

        public UserId UserId => CurrentPrincipal?.Id.ToUserId() ?? User.SystemUser.Id;

        public string Username => CurrentPrincipal?.Username ?? User.SystemUser.Username;

        /// <summary>
        /// Has no fallback: null when there is no principal.
        /// </summary>
        public string? IdentityEstablishedWith => CurrentPrincipal?.EstablishedWith;
    }
}
