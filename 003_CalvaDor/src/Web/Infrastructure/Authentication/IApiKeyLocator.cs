/*
 * Contract that looks for an API key in an HTTP request and returns an ApiKeyLocator.Result.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IApiKeyLocator
    {
        ApiKeyLocator.Result Locate(HttpRequest request);
    }
}
