// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.FeatureToggles;

/// <summary>
/// Marks a controller, action or command as available only while the named toggle is on. Callers
/// ask both checks: <see cref="IsEnabled"/> with the registered instance toggles and
/// <see cref="IsEnabledAsync"/> with the registered slug toggles; each check passes for a toggle of
/// the other kind.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
public class FeatureToggleAttribute : Attribute
{
    public FeatureToggleAttribute(Type featureToggleType)
    {
        FeatureToggleType = featureToggleType ?? throw new ArgumentNullException(nameof(featureToggleType));
    }

    public Type FeatureToggleType { get; }

    /// <summary>
    /// For an instance toggle: its state among the given registered toggles (off when it is not
    /// registered). An environment-only toggle is read from the environment. Other kinds pass.
    /// </summary>
    public bool IsEnabled(IEnumerable<InstanceFeatureToggle> instanceFeatureToggles)
    {
        if (typeof(EnvironmentVariableOnlyFeatureToggle).IsAssignableFrom(FeatureToggleType))
            return ((EnvironmentVariableOnlyFeatureToggle)Activator.CreateInstance(FeatureToggleType)!).IsEnabled;

        if (!typeof(InstanceFeatureToggle).IsAssignableFrom(FeatureToggleType))
            return true;

        var toggle = instanceFeatureToggles.FirstOrDefault(t => FeatureToggleType.IsInstanceOfType(t));
        return toggle?.IsEnabled ?? false;
    }

    /// <summary>
    /// For a slug toggle: its state among the given registered toggles, asked of its source (off
    /// when it is not registered). Other kinds pass.
    /// </summary>
    public async Task<bool> IsEnabledAsync(IEnumerable<OctopusFeatureToggle> octopusFeatureToggles, CancellationToken cancellationToken)
    {
        if (!typeof(OctopusFeatureToggle).IsAssignableFrom(FeatureToggleType))
            return true;

        var toggle = octopusFeatureToggles.FirstOrDefault(t => FeatureToggleType.IsInstanceOfType(t));
        return toggle != null && await toggle.IsEnabled(cancellationToken);
    }
}
