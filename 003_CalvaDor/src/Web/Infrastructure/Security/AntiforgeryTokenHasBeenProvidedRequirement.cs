/*
 * Empty marker requirement; AntiforgeryTokenAuthorizationHandler decides whether it succeeds.
 */
using Microsoft.AspNetCore.Authorization;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AntiforgeryTokenHasBeenProvidedRequirement : IAuthorizationRequirement
    {
    }
}
