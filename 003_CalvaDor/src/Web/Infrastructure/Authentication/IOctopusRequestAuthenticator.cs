/*
 * Contract with one asynchronous method that tries to authenticate the request in an HttpContext.
 * It returns the outcome as an OctopusAuthenticationResult, which the caller inspects instead of a
 * bare success flag.
 */
using System.Threading.Tasks;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.HostServices;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Infrastructure;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IOctopusRequestAuthenticator
    {
        Task<OctopusAuthenticationResult> TryAuthenticateRequest(
            HttpContext context,
            CancellationToken cancellationToken);
    }
}
