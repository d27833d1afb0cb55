using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// The full URL of the current request, query string included, as the browser sent it.
    /// </summary>
    public class RequestUrlProvider : IRequestUrlProvider
    {
        readonly IHttpContextAccessor httpContextAccessor;

        public RequestUrlProvider(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        public string? Url => httpContextAccessor.HttpContext?.Request.GetDisplayUrl();
    }
}
