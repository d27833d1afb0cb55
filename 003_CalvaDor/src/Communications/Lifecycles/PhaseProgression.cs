/*
 * Status flags and next-deployment requirements for one phase, as listed in
 * LifecycleProgression.Phases; NextDeployments stays null until set.
 */
using Nevermore;

namespace CalvaDor.Communications.Lifecycles
{
    public class PhaseProgression
    {
        public string Name { get; set; }

        public int NextDeploymentsMinimumRequired { get; set; }

        public ReferenceCollection NextDeployments { get; set; }

        public bool HasStarted { get; set; }

        public bool Blocked { get; set; }

        public bool Complete { get; set; }

        public bool IsOptional { get; set; }
    }
}
