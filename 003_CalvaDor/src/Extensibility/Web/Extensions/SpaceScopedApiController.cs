using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Extensibility.Web.Extensions
{
    /// <summary>
    /// Routes within one space, named either by its id (Spaces- followed by digits) or, under
    /// "spaces/", by its id or slug.
    /// </summary>
    [Route("api/{spaceId:regex(Spaces-\\d+)}/")]
    [Route("api/spaces/{spaceIdentifier}/")]
    [RouteScoping(RouteScoping.Space)]
    public abstract class SpaceScopedApiController : ApiController
    {
    }
}
