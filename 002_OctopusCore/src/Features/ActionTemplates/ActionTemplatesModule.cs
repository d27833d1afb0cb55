/*
 * Registers the action template services with Autofac, each as one instance per lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.ActionTemplates
{
    public class ActionTemplatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ActionTemplateVersionFinder>().AsSelf().InstancePerLifetimeScope();
            // The polyfill and validator resolve both by concrete type and by interface, sharing
            // one instance within a scope.
            builder.RegisterType<ActionTemplateResourcePolyfill>()
                   .AsSelf()
                   .As<IActionTemplateResourcePolyfill>()
                   .InstancePerLifetimeScope();
            builder.RegisterType<ActionTemplateResourceValidator>()
                .AsSelf()
                .As<IActionTemplateResourceValidator>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ActionTemplateActionsUpdater>().AsSelf().InstancePerLifetimeScope();
            // The logo provider is registered only under its interfaces, so it cannot be resolved
            // by its concrete type.
            builder.RegisterType<BuiltInActionTemplateLogoProvider>()
                   .AsImplementedInterfaces()
                   .InstancePerLifetimeScope();
        }
    }
}
