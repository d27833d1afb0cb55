/*
 * Gives access to the Nancy context of the request being served.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Json
{
    public interface ICurrentRequest
    {
        NancyContext NancyContext { get; }
    }
}
