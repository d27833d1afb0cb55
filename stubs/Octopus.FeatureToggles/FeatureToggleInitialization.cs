// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
using Autofac;

namespace Octopus.FeatureToggles;

/// <summary>Prepares the toggles when the server starts, before anything asks one of them.</summary>
public interface IFeatureToggleInitialization
{
    void Initialize();
}

/// <summary>
/// Builds every registered toggle once at start, so a toggle that cannot be made (its source is
/// missing, say) stops the start instead of failing later in the middle of some work. They are
/// built in a child scope, as some toggles take services that are only resolved from one.
/// </summary>
public class FeatureToggleInitialization : IFeatureToggleInitialization
{
    readonly ILifetimeScope lifetimeScope;

    public FeatureToggleInitialization(ILifetimeScope lifetimeScope)
    {
        this.lifetimeScope = lifetimeScope;
    }

    public void Initialize()
    {
        using var scope = lifetimeScope.BeginLifetimeScope();
        foreach (var toggle in scope.Resolve<IEnumerable<FeatureToggleBase>>())
        {
            _ = toggle.Name;
        }
    }
}
