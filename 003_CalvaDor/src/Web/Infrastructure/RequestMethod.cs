#nullable enable
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// The HTTP method of the current request.
    /// </summary>
    public class RequestMethod
    {
        readonly IHttpContextAccessor httpContextAccessor;

        public RequestMethod(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        public string? Method => httpContextAccessor.HttpContext?.Request.Method;

        /// <summary>
        /// True for methods that change data (POST, PUT, PATCH, DELETE and the like); false for
        /// GET, HEAD, OPTIONS and TRACE, and outside a request.
        /// </summary>
        public bool IsWriteRequest
        {
            get
            {
                var method = Method;
                return method is not null
                       && !HttpMethods.IsGet(method)
                       && !HttpMethods.IsHead(method)
                       && !HttpMethods.IsOptions(method)
                       && !HttpMethods.IsTrace(method);
            }
        }
    }
}
