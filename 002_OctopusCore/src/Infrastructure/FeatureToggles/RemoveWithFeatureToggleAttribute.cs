/*
 * Repeatable marker attribute for any target that names an InstanceFeatureToggle type and carries
 * an optional hint, empty by default.
 */
using System;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public sealed class RemoveWithFeatureToggleAttribute<T>(string developerHint = "") : Attribute
    where T : InstanceFeatureToggle
{
    public string DeveloperHint { get; } = developerHint;
}
