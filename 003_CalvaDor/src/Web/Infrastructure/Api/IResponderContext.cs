/*
 * Bundles the per-request collaborators a responder needs: resource mapper, model binder, Nancy
 * response formatter, Autofac lifetime scope, view factory, internal principal and route scoping.
 * Every member is settable, so the context can be filled in after construction.
 */
using Autofac;
using Nancy;
using Nancy.ViewEngines;
using Octopus.Core.Model.Users;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IResponderContext
    {
        IResourceMapper ResourceMapper { get; set; }
        IModelBinder ModelBinder { get; set; }
        IResponseFormatter Response { get; set; }
        ILifetimeScope LifetimeScope { get; set; }
        IViewFactory ViewFactory { get; set; }
        IOctopusPrincipalInternal OctopusPrincipal { get; set; }
        RouteScoping RouteScoping { get; set; }
    }
}
