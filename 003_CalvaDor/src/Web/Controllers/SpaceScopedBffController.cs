/*
 * Abstract base for backend-for-frontend controllers that only answer under a Spaces-number route
 * segment, plus an attribute for marking experimental controllers.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Controllers
{
    [Route("bff/spaces/{spaceId:regex(Spaces-\\d+)}/")]
    [ApiController]
    [RouteScoping(RouteScoping.Space)]
    [ProducesErrorResponseType(typeof(Error))]
    [ApiExplorerSettings(IgnoreApi = true)]
    public abstract class SpaceScopedBffController : ControllerBase
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExperimentalApiAttribute : ApiExplorerSettingsAttribute
    {
        public ExperimentalApiAttribute()
        {
            // Applying the attribute alone is enough to hide the class from API descriptions.
            IgnoreApi = true;
        }
    }
}
