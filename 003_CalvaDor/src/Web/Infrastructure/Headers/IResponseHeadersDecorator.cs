/*
 * Adds headers to a Nancy response, given the request context and the web configuration memento.
 */
using Nancy;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public interface IResponseHeadersDecorator
    {
        void Decorate(NancyContext nancyContext, Response response, IWebConfigurationMemento webConfiguration);
    }
}
