// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
using NodaTime;

namespace Octopus.FeatureToggles;

/// <summary>What every toggle says about itself: who owns it and when it is due to go.</summary>
public abstract class FeatureToggleBase
{
    /// <summary>The toggle's name: its class name.</summary>
    public virtual string Name => GetType().Name;
    public abstract string Owner { get; }
    public abstract Instant ToBeRemovedBy { get; }
    public virtual string? FollowUp => null;
}

/// <summary>
/// A switch for the whole installation, read from the source it is given; off unless
/// <see cref="DefaultValue"/> says otherwise.
/// </summary>
public abstract class InstanceFeatureToggle : FeatureToggleBase
{
    readonly IInstanceFeatureToggleSource source;

    protected InstanceFeatureToggle(IInstanceFeatureToggleSource source)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public virtual bool DefaultValue => false;

    public virtual bool IsEnabled => source.GetValue(Name) ?? DefaultValue;
}

/// <summary>A switch read from the process environment only (see <see cref="EnvironmentInstanceFeatureToggleSource"/>).</summary>
public abstract class EnvironmentVariableOnlyFeatureToggle : FeatureToggleBase
{
    public virtual bool DefaultValue => false;

    public virtual bool IsEnabled => EnvironmentInstanceFeatureToggleSource.Read(Name) ?? DefaultValue;
}

/// <summary>A switch whose state the subclass works out when asked (from stored settings and the like).</summary>
public abstract class RuntimeFeatureToggle : FeatureToggleBase
{
    public abstract Task<bool> IsEnabled(CancellationToken cancellationToken);
}

/// <summary>A switch known by its slug, read from the slug-keyed source.</summary>
public abstract class OctopusFeatureToggle : FeatureToggleBase
{
    readonly IOctopusFeatureToggleSource source;

    protected OctopusFeatureToggle(IOctopusFeatureToggleSource source)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
    }

    /// <summary>The key the source looks the toggle up by.</summary>
    public abstract string Slug { get; }

    public virtual bool DefaultValue => false;

    public virtual Task<bool> IsEnabled(CancellationToken cancellationToken = default)
        => source.IsEnabled(Slug, DefaultValue, cancellationToken);
}
