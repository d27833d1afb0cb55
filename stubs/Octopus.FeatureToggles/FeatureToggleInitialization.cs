// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.FeatureToggles;

/// <summary>Prepares the toggles when the server starts, before anything asks one of them.</summary>
public interface IFeatureToggleInitialization
{
    void Initialize();
}

/// <summary>
/// Builds every registered toggle once at start, so a toggle that cannot be made (its source is
/// missing, say) stops the start instead of failing later in the middle of some work.
/// </summary>
public class FeatureToggleInitialization : IFeatureToggleInitialization
{
    readonly Func<IEnumerable<FeatureToggleBase>> toggles;

    public FeatureToggleInitialization(Func<IEnumerable<FeatureToggleBase>> toggles)
    {
        this.toggles = toggles;
    }

    public void Initialize()
    {
        foreach (var toggle in toggles())
        {
            _ = toggle.Name;
        }
    }
}
