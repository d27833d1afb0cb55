/*
 * Registers the mapping services in Autofac. This includes the shared mapping registry, the
 * enrichers that builders resolve from a lifetime scope, the context they receive, and the
 * per-resolution mapper.
 */
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using CalvaDor.Web.Infrastructure.Spaces;


namespace CalvaDor.Web.Mapping
{
    public class ResourceMappingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // A single ResourceMappings instance is shared by every scope.
            builder.RegisterType<ResourceMappings>().SingleInstance().As<IResourceMappings>();
            // These are registered as open generics so builder factories can resolve any closed
            // form, such as SpaceIdModelEnricher<TResource, TModel>, from a scope.
            builder.RegisterGeneric(typeof(ActionResourceEnricher<,>)).AsSelf();
            builder.RegisterGeneric(typeof(ActionModelEnricher<,>)).AsSelf();
            builder.RegisterType<SpaceResourceEnricher>().AsSelf();
            // InstancePerRequest needs a request lifetime scope, so resolving this outside one
            // throws.
            builder.RegisterType<SpaceManagerTeams>().AsSelf().InstancePerRequest();
            builder.RegisterGeneric(typeof(SpaceIdModelEnricher<,>)).AsSelf();
            builder.RegisterType<TasksSpaceIdModelEnricher>().AsSelf();
            builder.RegisterType<ResourceMappingContext>().As<IResourceMappingContext>();
            // Each resolution creates a new mapper rather than sharing one.
            builder.RegisterType<ResourceMapper>().As<IResourceMapper>().InstancePerDependency();

            builder.RegisterType<InterruptionResourceEnricher>().AsSelf();
        }
    }
}
