// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.FeatureToggles;

/// <summary>Where an instance toggle (one switch for the whole installation) reads its state.</summary>
public interface IInstanceFeatureToggleSource
{
    /// <summary>The configured state of the toggle named <paramref name="name"/>, or null when nothing sets it.</summary>
    bool? GetValue(string name);
}

/// <summary>Where a toggle known by slug reads its state.</summary>
public interface IOctopusFeatureToggleSource
{
    /// <summary>The state of the toggle with <paramref name="slug"/>; <paramref name="defaultValue"/> when nothing sets it.</summary>
    Task<bool> IsEnabled(string slug, bool defaultValue, CancellationToken cancellationToken);
}

/// <summary>
/// Supplies the facts a toggle may be evaluated against (the server's host name and the like).
/// </summary>
public interface IEvaluationContextProvider
{
    Dictionary<string, string> GetEvaluationContext();
}

/// <summary>
/// Reads toggles from the process environment: <c>OCTOPUS__FeatureToggles__{name}</c>, set to a
/// boolean ("true"/"false", "1"/"0", "on"/"off", "yes"/"no", any case).
/// </summary>
public class EnvironmentInstanceFeatureToggleSource : IInstanceFeatureToggleSource
{
    public const string Prefix = "OCTOPUS__FeatureToggles__";

    public bool? GetValue(string name) => Read(name);

    internal static bool? Read(string name)
    {
        var raw = Environment.GetEnvironmentVariable(Prefix + name);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        switch (raw.Trim().ToLowerInvariant())
        {
            case "true": case "1": case "on": case "yes": case "enabled": return true;
            case "false": case "0": case "off": case "no": case "disabled": return false;
            default: return null;
        }
    }
}

/// <summary>
/// The slug-keyed source this program gets: the environment (<c>OCTOPUS__FeatureToggles__{slug}</c>)
/// decides, and the toggle's own default answers otherwise. The hosted toggle service that would
/// otherwise decide per customer is not rebuilt here.
/// </summary>
public class EnvironmentOctopusFeatureToggleSource : IOctopusFeatureToggleSource
{
    public Task<bool> IsEnabled(string slug, bool defaultValue, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(EnvironmentInstanceFeatureToggleSource.Read(slug) ?? defaultValue);
    }
}
