/*
 * Rewrites the MVC application model for the generated extensibility controllers. Each closed
 * controller is given the path and HTTP method from its endpoint registration.
 * OnProvidersExecuting does nothing, and all the work happens in OnProvidersExecuted, after the
 * controller models exist. For each controller closed over ExtensibilityController<> or
 * SpaceScopedExtensibilityController<>, it finds the registration whose ActionType is the generic
 * argument. It then builds an HttpMethodAttribute from that registration and swaps it into the
 * first selector's route, method constraint and endpoint metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Routing;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class ExtensibilityApplicationModelProvider : IApplicationModelProvider
    {
        readonly IEnumerable<RegistersEndpoints> registrations;

        public ExtensibilityApplicationModelProvider(IEnumerable<RegistersEndpoints> registrations)
        {
            this.registrations = registrations;
        }

        /// <summary>
        /// MVC calls OnProvidersExecuting in ascending Order and OnProvidersExecuted in descending
        /// Order, so this value places the rewrite relative to the default providers.
        /// </summary>
        public int Order => 1000;

        public void OnProvidersExecuting(ApplicationModelProviderContext context)
        {
        }

        /// <summary>
        /// Turns a registration into an HTTP method attribute. For example, PUT
        /// "/accounts/{id}/test{?skip}" becomes HttpPut("accounts/{id}/test").
        /// </summary>
        static HttpMethodAttribute GetRouteAttribute(RegistersEndpoints.EndpointRegistration registration)
        {
            string RewriteRoute(string path)
            {
                // Kinda ugly, but basically we convert the query string parameter part of the route from `{?something}` to an empty string
                path = Regex.Replace(path, @"{\?[^}]+}", string.Empty);
                // Finally, strip the leading slash
                path = path.TrimStart('/');

                return path;
            }

            var route = RewriteRoute(registration.Path);

            // The match is exact and case-sensitive, so "get" or "PATCH" throws ArgumentException
            // and stops the application model from being built.
            return registration.Method switch
            {
                "GET" => new HttpGetAttribute(route),
                "PUT" => new HttpPutAttribute(route),
                "POST" => new HttpPostAttribute(route),
                "DELETE" => new HttpDeleteAttribute(route),
                _ => throw new ArgumentException("Unsupported HTTP option " + registration.Method)
            };
        }

        public void OnProvidersExecuted(ApplicationModelProviderContext context)
        {
            foreach (var controller in context.Result.Controllers.Where(c => c.ControllerType.IsClosedTypeOf(typeof(ExtensibilityController<>)) || c.ControllerType.IsClosedTypeOf(typeof(SpaceScopedExtensibilityController<>))))
            {
                // The single generic argument is the action type, which is the key that ties the
                // controller back to its registration.
                var actionType = controller.ControllerType.GenericTypeArguments[0];
                // First throws if no registration has this action type, and if several share it
                // only the first is used.
                var registration = registrations.SelectMany(r => r.Registrations)
                                                .First(x => x.ActionType == actionType);

                // Assumes the one Invocation action and the selector made from its placeholder
                // [HttpGet].
                var selectorModel = controller.Actions.First().Selectors.First();
                var route = GetRouteAttribute(registration);

                var methods = route.HttpMethods.ToArray();
                selectorModel.AttributeRouteModel = new AttributeRouteModel(route);
                // Clears the GET constraint that came from the placeholder, so only the registered
                // method matches.
                selectorModel.ActionConstraints.Clear();
                selectorModel.ActionConstraints.Add(new HttpMethodActionConstraint(methods));

                // Both the placeholder's GET metadata and its attribute must be removed, or
                // endpoint routing would still see GET alongside the new method.
                var routeMetadata = selectorModel.EndpointMetadata.First(x => x is Microsoft.AspNetCore.Routing.HttpMethodMetadata);
                var httpMethodAttribute = selectorModel.EndpointMetadata.First(x => x.GetType().IsAssignableTo<HttpMethodAttribute>());

                selectorModel.EndpointMetadata.Remove(routeMetadata);
                selectorModel.EndpointMetadata.Remove(httpMethodAttribute);

                selectorModel.EndpointMetadata.Add(new Microsoft.AspNetCore.Routing.HttpMethodMetadata(methods));
                selectorModel.EndpointMetadata.Add(route);
            }
        }
    }
}
