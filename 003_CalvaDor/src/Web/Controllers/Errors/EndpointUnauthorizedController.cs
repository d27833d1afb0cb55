/*
 * Provides a hidden endpoint that always answers 401 Unauthorized with no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Errors
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class EndpointUnauthorizedController : SystemScopedApiController
    {
        /// <summary>
        /// The leading slash makes the route absolute, so it ignores any route prefix the base
        /// controller adds.
        /// </summary>
        [HttpGet("/errors/unauthorized")]
        public async Task<IActionResult> EndpointUnauthorized(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return Unauthorized();
        }
    }
}
