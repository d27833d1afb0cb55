/*
 * Abstract base for system-scoped backend-for-frontend controllers under the bff root, hidden from
 * API documentation.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Controllers
{
    [Route("bff/")]
    [ApiController]
    [RouteScoping(RouteScoping.System)]
    [ProducesErrorResponseType(typeof(Error))]
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class SystemScopedBffController : ControllerBase
    {
    }
}
