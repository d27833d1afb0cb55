/*
 * Exposes a TargetDiscoveryScope, together with a constant variable name associated with the
 * context.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryContext
    {
        public const string VariableName = "Octopus.TargetDiscovery.Context";
        TargetDiscoveryScope Scope { get; }
    }
}
