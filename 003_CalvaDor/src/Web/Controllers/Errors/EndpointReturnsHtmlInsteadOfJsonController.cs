/*
 * Provides a hidden test endpoint that answers with an HTML body where callers expect JSON, so
 * client handling of that mismatch can be exercised.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Errors
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class EndpointReturnsHtmlInsteadOfJsonController : SystemScopedApiController
    {
        [HttpGet("/errors/server-returns-html-instead-of-json-for-some-reason")]
        public async Task<IActionResult> EndpointReturnsHtmlInsteadOfJson(CancellationToken cancellationToken)
        {
            // Awaits an already finished task, so the method is async but completes synchronously.
            await Task.CompletedTask;
            return Content("<html>Hello</html>", "text/html");
        }
    }
}
