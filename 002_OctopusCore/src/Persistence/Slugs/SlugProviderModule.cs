/*
 * Registers the slug setters, the setter factory and the slug provider with Autofac, each shared
 * once per lifetime scope.
 */
using Autofac;
using Octopus.Core.Persistence.Slugs.Providers;

namespace Octopus.Core.Persistence.Slugs;

public class SlugProviderModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Several registrations provide IDocumentSlugSetter. Autofac uses an open generic only
        // where the requested type arguments meet its constraints. Among registrations that fit,
        // the last one registered wins.
        builder.RegisterGeneric(typeof(GenericSlugSetter<,>))
            .As(typeof(IDocumentSlugSetter<,>))
            .InstancePerLifetimeScope();

        builder.RegisterGeneric(typeof(SpaceScopedSlugSetter<,>))
            .As(typeof(IDocumentSlugSetter<,>))
            .InstancePerLifetimeScope();

        builder.RegisterGeneric(typeof(ProjectScopedSlugSetter<,>))
            .As(typeof(IDocumentSlugSetter<,>))
            .InstancePerLifetimeScope();

        // Exposed under both interfaces, so within one scope both resolve to the same instance.
        builder.RegisterType<RunbookSlugSetter>()
            .As<IDocumentSlugSetter<Model.Projects.Runbook, Model.Projects.RunbookIdentifier>>()
            .As<IRunbookSlugSetter>()
            .InstancePerLifetimeScope();

        builder.RegisterType<DocumentSlugSetterFactory>()
            .As<IDocumentSlugSetterFactory>()
            .InstancePerLifetimeScope();

        builder.RegisterGeneric(typeof(SlugProvider<,>))
            .As(typeof(ISlugProvider<,>))
            .InstancePerLifetimeScope();
    }
}
