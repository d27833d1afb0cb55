using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Extensibility.Web.Extensions
{
    /// <summary>
    /// Base of the API controllers: API behaviour (model validation, binding inference) and the
    /// error shape they answer with; the scoped bases below add routes and scoping.
    /// </summary>
    [ApiController]
    [ProducesErrorResponseType(typeof(Error))]
    public abstract class ApiController : ControllerBase
    {
        /// <summary>
        /// A 201 reply carrying the created value, typed so the action's signature names it.
        /// </summary>
        [NonAction]
        public virtual CreatedResult<T> Created<T>(string uri, T value)
        {
            return new CreatedResult<T>(uri, value);
        }
    }
}
