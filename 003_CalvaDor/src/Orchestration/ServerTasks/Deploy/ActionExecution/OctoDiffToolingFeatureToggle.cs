/*
 * Declares the "octodiff-tooling" feature toggle, with an owner and a removal deadline, and reads
 * its state through the injected source. MachineExecutorFactory passes it into the tentacle
 * bootstrap scripts.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
public class OctoDiffToolingFeatureToggle : OctopusFeatureToggle
{
    public OctoDiffToolingFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "octodiff-tooling";            
    public override string Owner => "Modern Deployments Team";    
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

}
