/*
 * Contract that authenticates the request in an HttpContext and returns an
 * OctopusAuthenticationResult. Its signature matches IOctopusRequestAuthenticator apart from the
 * method name.
 */
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IUserAuthenticator
    {
        Task<OctopusAuthenticationResult> AuthenticateRequest(
            HttpContext context,
            CancellationToken cancellationToken);
    }
}
