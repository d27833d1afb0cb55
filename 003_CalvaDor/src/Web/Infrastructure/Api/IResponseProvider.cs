/*
 * Exposes a Nancy Response through a read-only property.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IResponseProvider
    {
        Response Response { get; }
    }
}
