using Microsoft.AspNetCore.Http;
using CalvaDor.Extensibility.Web.ServerRootUrls;

namespace CalvaDor.Web.Infrastructure
{
    public interface IRequestUrlProvider
    {
        /// <summary>
        /// Null when no request URL is available.
        /// </summary>
        string? Url { get; }
    }
}
