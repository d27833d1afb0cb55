/*
 * Contract exposing the current request URL, which may be null.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure
{
    public interface IRequestUrlProvider
    {
        string? Url { get; }
    }
}
