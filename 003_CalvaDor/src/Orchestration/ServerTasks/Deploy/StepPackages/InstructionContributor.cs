/*
 * Contract for turning one package reference token into an instruction. CanContribute decides
 * whether the coordinator asks this contributor to Contribute for that token.
 */
using Newtonsoft.Json.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public abstract class InstructionContributor
    {
        public abstract bool CanContribute(JToken packageToken);

        public abstract Instruction Contribute(
            JToken packageReference,
            string referenceId,
            InstructionContributorContext context);
    }
}
