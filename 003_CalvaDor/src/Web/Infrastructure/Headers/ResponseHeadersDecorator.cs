/*
 * Adds response headers from every registered header provider to an outgoing Nancy response. The
 * request headers are copied once into a case-insensitive dictionary. That dictionary, the
 * secure-request flag and the web configuration are passed to each provider in array order, and
 * every header a provider returns is added to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    class ResponseHeadersDecorator : IResponseHeadersDecorator
    {
        readonly IProvideResponseHeaders[] responseHeaderProviders;

        public ResponseHeadersDecorator(IProvideResponseHeaders[] responseHeaderProviders)
        {
            this.responseHeaderProviders = responseHeaderProviders;
        }

        public void Decorate(NancyContext nancyContext, Response response, IWebConfigurationMemento webConfiguration)
        {
            // A null response gets no headers and raises no error.
            if (response == null)
            {
                return;
            }

            Dictionary<string, IEnumerable<string>> requestHeaders = nancyContext.Request.Headers.ToDictionary(
                x => x.Key,
                x => x.Value,
                StringComparer.OrdinalIgnoreCase);
            bool isSecureRequest = nancyContext.Request.Url.IsSecure;

            foreach (IProvideResponseHeaders headerProvider in responseHeaderProviders)
            {
                foreach (var header in headerProvider.GetHeaders(webConfiguration, requestHeaders, isSecureRequest))
                {
                    response.WithHeader(header.Key, header.Value);
                }
            }
        }
    }
}
