using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// When Calamari, Tentacle and the Kubernetes agent are updated on the policy's machines, and
    /// the account Tentacle updates use.
    /// </summary>
    public class MachineUpdatePolicy : IDeepCloneable<MachineUpdatePolicy>
    {
        public CalamariUpdateBehavior CalamariUpdateBehavior { get; set; }
        public TentacleUpdateBehavior TentacleUpdateBehavior { get; set; }
        public KubernetesAgentUpdateBehavior KubernetesAgentUpdateBehavior { get; set; }
        public string? TentacleUpdateAccountId { get; set; }

        public MachineUpdatePolicy DeepClone() => new()
        {
            CalamariUpdateBehavior = CalamariUpdateBehavior,
            TentacleUpdateBehavior = TentacleUpdateBehavior,
            KubernetesAgentUpdateBehavior = KubernetesAgentUpdateBehavior,
            TentacleUpdateAccountId = TentacleUpdateAccountId
        };
    }
}
