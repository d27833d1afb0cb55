// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.FeatureToggles.Repository;

/// <summary>Marks a toggle that is on for good from <see cref="SinceVersion"/> on.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FeatureToggleAlwaysOnAttribute(string name, string sinceVersion) : Attribute
{
    public string Name { get; } = name;
    public string SinceVersion { get; } = sinceVersion;
}

/// <summary>The name and summary a toggle is listed under.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FeatureToggleNameAttribute(string name, string summary) : Attribute
{
    public string Name { get; } = name;
    public string Summary { get; } = summary;
}

/// <summary>The longer description a toggle is listed with.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FeatureToggleDescriptionAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}
