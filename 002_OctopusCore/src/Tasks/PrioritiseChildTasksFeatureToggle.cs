/*
 * Declares an instance-level feature toggle. The parameterless constructor uses an
 * EnvironmentInstanceFeatureToggleSource, and the other constructor accepts any toggle source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Tasks;

public class PrioritiseChildTasksFeatureToggle : InstanceFeatureToggle
{
    public PrioritiseChildTasksFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public PrioritiseChildTasksFeatureToggle() : this(new EnvironmentInstanceFeatureToggleSource())
    {
    }

    public override string Owner => "Server at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
}
