/*
 * Controller base whose routes answer both with no space segment and within one space, by id or
 * under "spaces/".
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Extensibility.Web.Extensions
{
    [Route("api/")]
    [Route("api/{spaceId:regex(Spaces-\\d+)}/")]
    [Route("api/spaces/{spaceIdentifier}/")]
    [RouteScoping(RouteScoping.Mixed)]
    public abstract class MixedScopedApiController : ApiController
    {
    }
}
