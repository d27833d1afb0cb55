using Autofac;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// Registers the web infrastructure services that are resolved from the request's services
    /// rather than constructed by their users.
    /// </summary>
    public class WebInfrastructureModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // ErrorFeature resolves the writer from the request's services when it writes an error.
            builder.RegisterType<ErrorWriter>().As<IErrorWriter>().InstancePerDependency();
            // The server-sent events controllers take the factory in their constructors.
            builder.RegisterType<Streaming.SseResultFactory>().AsSelf().InstancePerLifetimeScope();
            // One accessor per request: ModelAccessorActionFilter sets the bound model on it, and the
            // legacy extensibility controllers and space partition factories read it.
            builder.RegisterType<Middleware.ActionFilters.ModelAccessor>().AsSelf().As<Middleware.ActionFilters.IModelAccessor>().InstancePerLifetimeScope();
        }
    }
}
