/*
 * Base class for custom action responders. It converts string arguments for subclasses. It also
 * forces text/plain and 200 OK on a response when the request has a truthy ie9 query flag. The
 * override can be applied to a Response at once, or deferred through a wrapping IResponseProvider
 * that applies it when Response is read.
 */
using System;
using Nancy;
using Nevermore.Mapping;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract class CustomActionResponder<TImplementation> : Responder<CustomActionResponseDescriptor<TImplementation>>
        where TImplementation : CustomActionResponder<TImplementation>
    {
        /// <summary>
        /// A null, empty or whitespace argument yields default(T), for example false for bool, so a
        /// missing ie9 flag leaves the response unchanged.
        /// </summary>
        protected static T ConvertArg<T>(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return default(T);
            return (T) AmazingConverter.Convert(arg, typeof(T));
        }
        
        class UploadCompatibleResponseProvider : IResponseProvider
        {
            readonly Request request;
            readonly IResponseProvider responseProvider;

            public UploadCompatibleResponseProvider(
                Request request,
                IResponseProvider responseProvider)
            {
                this.request = request;
                this.responseProvider = responseProvider;
            }

            public Response Response
            {
                get
                {
                    // The flag is checked on every read of Response, against the request captured
                    // at construction.
                    var response = this.responseProvider.Response;
                    // Certain versions of IE have issues with downloads not set as text/plain
                    var ie9 = ConvertArg<bool>(request.Query.ie9);
                    if (ie9)
                    {
                        response.ContentType = "text/plain";
                        response.StatusCode = HttpStatusCode.OK;
                    }

                    return response;
                }
            }
        }
        
        protected Response UploadCompatible(Response response)
        {
            // Certain versions of IE have issues with downloads not set as text/plain
            var ie9 = ConvertArg<bool>(Request.Query.ie9);
            if (ie9)
            {
                response.ContentType = "text/plain";
                response.StatusCode = HttpStatusCode.OK;
            }

            return response;
        }

        /// <summary>
        /// In this deferred form the wrapped provider's response is built only when Response is
        /// read.
        /// </summary>
        protected IResponseProvider UploadCompatible(IResponseProvider responseProvider)
        {
            return new UploadCompatibleResponseProvider(Request, responseProvider);
        }
    }
}
