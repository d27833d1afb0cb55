/*
 * Holds the step and machine passed to GatherVariables; the deploy activities set only Step.
 */
using Octopus.Core.Model;

namespace CalvaDor.Tasks.Deploy
{
    public class VariableCriteria
    {
        public Step Step { get; set; }

        public Machine Machine { get; set; }
    }
}
