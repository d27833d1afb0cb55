/*
 * Produces a Nancy response from a descriptor; contravariance lets a responder for a base
 * descriptor type serve where one for a derived type is expected.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IResponder<in TDescriptor> where TDescriptor : IResponseDescriptor
    {
        Response Respond(TDescriptor options, NancyContext context);
    }
}
