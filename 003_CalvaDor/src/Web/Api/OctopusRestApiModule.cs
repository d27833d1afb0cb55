/*
 * Maps every operation of OctopusRestApi to a Nancy route when the module is built. Each route
 * handler resolves the operation's responder from the Autofac scope when a request arrives. If the
 * responder is an IResponderContext, the handler fills in the module's binding, validation,
 * response and view services. It then passes the operation's response descriptor and the request
 * context to the responder's Respond method.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Nancy;
using Nancy.Bootstrappers.Autofac;
using Nancy.ModelBinding;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api
{
    public class OctopusRestApiModule : OctopusNancyModule.Unsecure
    {
        public OctopusRestApiModule(IComponentContext scope)
        {
            // Keys ignore case, so the operation method "get" also maps to Get; a method outside
            // these five throws KeyNotFoundException while the module is being constructed.
            var routeMap = new Dictionary<string, RouteBuilder>(StringComparer.OrdinalIgnoreCase)
            {
                {"GET", Get},
                {"POST", Post},
                {"PUT", Put},
                {"DELETE", Delete},
                {"OPTIONS", Options}
            };

            var api = new OctopusRestApi();

            foreach (var operation in api.GetOperations())
            {
                var localOperation = operation;
                routeMap[operation.Method][operation.Route] = (object o) =>
                {
                    var responderType = localOperation.ResponseDescriptor.GetResponderType();
                    // Resolved on each request, not once per route.
                    var responder = scope.Resolve(responderType);
                    var model = localOperation.ResponseDescriptor;

                    // Little bit of convention here:
                    var responderContext = responder as IResponderContext;
                    if (responderContext != null)
                    {
                        responderContext.ResourceMapper = scope.Resolve<IResourceMapper>();
                        responderContext.ModelBinderLocator = ModelBinderLocator;
                        responderContext.ValidatorLocator = ValidatorLocator;
                        responderContext.Response = Response;
                        responderContext.ViewFactory = ViewFactory;
                        responderContext.LifetimeScope = (ILifetimeScope)scope;
                    }

                    // Dynamic dispatch chooses the Respond overload that matches the runtime type
                    // of the descriptor.
                    return ((dynamic)responder).Respond((dynamic)model, Context);
                };
            }
        }
    }
}
