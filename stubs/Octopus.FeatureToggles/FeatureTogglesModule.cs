// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
using Autofac;

namespace Octopus.FeatureToggles;

/// <summary>
/// Registers the toggle sources and every concrete toggle among the types it is given, as itself
/// and as its toggle kind (so that callers can ask for all instance toggles, all slug toggles, ...).
/// </summary>
public class FeatureTogglesModule : Module
{
    readonly IReadOnlyCollection<Type> types;

    public FeatureTogglesModule(IEnumerable<Type> types)
    {
        this.types = types.ToArray();
    }

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<EnvironmentInstanceFeatureToggleSource>().As<IInstanceFeatureToggleSource>().SingleInstance().IfNotRegistered(typeof(IInstanceFeatureToggleSource));
        builder.RegisterType<EnvironmentOctopusFeatureToggleSource>().As<IOctopusFeatureToggleSource>().SingleInstance().IfNotRegistered(typeof(IOctopusFeatureToggleSource));
        builder.RegisterType<FeatureToggleInitialization>().As<IFeatureToggleInitialization>().InstancePerLifetimeScope();

        Type[] kinds = [typeof(InstanceFeatureToggle), typeof(EnvironmentVariableOnlyFeatureToggle), typeof(RuntimeFeatureToggle), typeof(OctopusFeatureToggle)];
        foreach (var type in types.Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
        {
            var kind = kinds.FirstOrDefault(k => k.IsAssignableFrom(type));
            if (kind == null) continue;
            builder.RegisterType(type).AsSelf().As(kind).As<FeatureToggleBase>().InstancePerLifetimeScope();
        }
    }
}
