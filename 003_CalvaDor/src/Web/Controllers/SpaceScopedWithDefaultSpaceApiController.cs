/*
 * Abstract base routing space-scoped API actions by Spaces-number ID, by any space identifier, or
 * with no space segment.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers
{
    [Route("api/{spaceId:regex(Spaces-\\d+)}/")]
    [Route("api/spaces/{spaceIdentifier}/")]
    [Route("api/")]
    public abstract class SpaceScopedWithDefaultSpaceApiController : SpaceScopedApiController
    {
    }
}
