/*
 * Hosts extension API endpoints inside Nancy. For each given type, it resolves a RegisterEndpoint
 * from the Autofac lifetime scope and adds one Nancy route per registration. On each request, the
 * route wraps the Nancy request in a NancyOctoContext, runs the registration's handler against it,
 * and returns the Nancy Response the handler built. NancyOctoResponse swaps in a whole new
 * Response when AsOctopusJson, Redirect or BadRequest is called. Cookies and headers are queued
 * instead, and applied only when NancyResponse is read.
 */
using Autofac;
using Nancy;
using Nancy.IO;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Mappers.Json;
using CalvaDor.Web.Infrastructure.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace CalvaDor.Extensibility
{
    /// <summary>
    /// Wraps any Octopus API extensions so that they get called by the Nancy hosted API
    /// </summary>
    public class ExtensionNancyModule : NancyModule
    {
        public ExtensionNancyModule(ILifetimeScope lifetimeScope, Type[] extensionTypes)
        {
            foreach (var extension in extensionTypes)
            {
                // Each type must resolve to a RegisterEndpoint; otherwise the cast throws
                // InvalidCastException while the module is being constructed.
                var registerEndpointExtension = (RegisterEndpoint)lifetimeScope.Resolve(extension);
                
                foreach (var registration in registerEndpointExtension.Registrations)
                {
                    // Upper-casing makes "get", "Get" and "GET" register the same route builder
                    // method.
                    var method = registration.Method.ToUpperInvariant();
                    var routeBuilder = new RouteBuilder(method, this);

                    routeBuilder[registration.Path, true] = async (o, token) =>
                    {
                        // A new context is built on each request from the module's current Context
                        // and Response formatter, so handlers never share request state.
                        var context = new NancyOctoContext(Context, Response);

                        await registration.Handler(context);

                        // This is where NancyResponse is read, so queued cookies and headers are
                        // applied to the final response only after the handler has finished.
                        return context.NancyOctoResponse.NancyResponse;
                    };
                }
            }
        }

        /// <summary>
        /// Adapts one Nancy request to OctoContext; it exposes a copied OctoRequest, the current
        /// user and a NancyOctoResponse.
        /// </summary>
        class NancyOctoContext : OctoContext
        {
            public NancyOctoContext(NancyContext context, IResponseFormatter formatter)
            {
                var request = context.Request;
                var url = request.Url;

                // Header values become StringValues arrays. Query and form go through
                // DynamicDictionary.ToDictionary, are cast to Dictionary<string, object>, and each
                // value is converted by ToStringValues.
                Request = new OctoRequest(
                    url.Scheme,
                    url.IsSecure,
                    url.HostName,
                    url.BasePath,
                    url.Path,
                    request.ProtocolVersion,
                    request.Body,
                    request.Headers.ToDictionary(p => p.Key, p => new Microsoft.Extensions.Primitives.StringValues(p.Value.ToArray())),
                    ((Dictionary<string, object>)((DynamicDictionary)request.Query).ToDictionary()).ToDictionary(p => p.Key, p => ToStringValues(p.Value)),
                    ((Dictionary<string, object>)((DynamicDictionary)request.Form).ToDictionary()).ToDictionary(p => p.Key, p => ToStringValues(p.Value)),
                    request.Cookies
                );

                // The same object is kept in both properties, so the module can read the Nancy
                // Response after the handler without a cast.
                Response = NancyOctoResponse = new NancyOctoResponse(formatter);

                // The as cast gives null when there is no current user or it is not an IPrincipal.
                User = context.CurrentUser as IPrincipal;
            }

            /// <summary>
            /// A string array stays a multi-value StringValues. Any other value is cast to string,
            /// so a value of some other type throws InvalidCastException.
            /// </summary>
            static Microsoft.Extensions.Primitives.StringValues ToStringValues(object value)
            {
                switch (value)
                {
                    case string[] asStringArray:
                        return new Microsoft.Extensions.Primitives.StringValues(asStringArray);
                    default:
                        return new Microsoft.Extensions.Primitives.StringValues((string)value);
                }
            }

            public override OctoRequest Request { get; }

            public override OctoResponse Response { get; }

            public override IPrincipal User { get; }

            public NancyOctoResponse NancyOctoResponse { get; }
        }

        class NancyOctoResponse : OctoResponse
        {
            readonly IResponseFormatter formatter;
            /// <summary>
            /// Starts as an empty 200 OK response, so a handler that sets nothing still returns OK.
            /// </summary>
            Response response = new Response { StatusCode = HttpStatusCode.OK };

            /// <summary>
            /// Cookies and headers are held here rather than written at once, so that they survive
            /// when AsOctopusJson, Redirect or BadRequest replaces the response.
            /// </summary>
            List<OctoCookie> cookies = new List<OctoCookie>();
            List<(string name, Microsoft.Extensions.Primitives.StringValues value)> headers =
                new List<(string name, Microsoft.Extensions.Primitives.StringValues value)>();

            public NancyOctoResponse(IResponseFormatter formatter)
            {
                this.formatter = formatter;
            }

            public Response NancyResponse
            {
                get
                {
                    // Applies the queued items to whichever response is current at read time; each
                    // read applies every queued cookie and header again.
                    foreach (var cookie in cookies)
                    {
                        response.WithCookie(cookie.ConvertToNancyCookie());
                    }

                    foreach (var (name, value) in headers)
                    {
                        response.WithHeader(name, value);
                    }

                    return this.response;
                }
            }

            public override OctoResponse AsOctopusJson(object model)
            {
                response = formatter.AsOctopusJson(model);

                return this;
            }

            public override OctoResponse Redirect(string location)
            {
                response = formatter.AsRedirect(location);

                return this;
            }

            /// <summary>
            /// Returns void, unlike the other writers, but still replaces the response; queued
            /// cookies and headers are applied to the error response too.
            /// </summary>
            public override void BadRequest(params string[] errors)
            {
                response = ErrorResponse.BadRequest(errors);
            }

            public override OctoResponse WithCookie(OctoCookie cookie)
            {
                cookies.Add(cookie);

                return this;
            }

            public override OctoResponse WithHeader(string name, Microsoft.Extensions.Primitives.StringValues value)
            {
                headers.Add((name, value));

                return this;
            }
        }
    }
}
