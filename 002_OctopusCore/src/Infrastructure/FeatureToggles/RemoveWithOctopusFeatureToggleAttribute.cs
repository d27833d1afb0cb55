/*
 * Repeatable marker attribute for any target that names an OctopusFeatureToggle type and carries
 * an optional hint, empty by default.
 */
using System;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public sealed class RemoveWithOctopusFeatureToggleAttribute<T>(string developerHint = "") : Attribute
    where T : OctopusFeatureToggle
{
    public string DeveloperHint { get; } = developerHint;
}
