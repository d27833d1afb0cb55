/*
 * Abstract base for backend-for-frontend controllers that answer both at the bff root and under a
 * Spaces-number segment, hidden from API documentation.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Api.Features
{
    [Route("bff/")]
    [Route("bff/spaces/{spaceId:Regex(Spaces-\\d+)}/")]
    [ApiController]
    [RouteScoping(RouteScoping.Mixed)]
    [ProducesErrorResponseType(typeof(Error))]
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class MixedScopedBffController : ControllerBase
    {
    }
}
