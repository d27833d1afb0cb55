using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Extensibility.Web.Extensions
{
    /// <summary>
    /// Routes that work across the whole system, under "api/" with no space segment.
    /// </summary>
    [Route("api/")]
    [RouteScoping(RouteScoping.System)]
    public abstract class SystemScopedApiController : ApiController
    {
    }
}
