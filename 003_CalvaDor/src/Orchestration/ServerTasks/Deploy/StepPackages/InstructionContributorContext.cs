/*
 * Carries the per-action data that contributors need: the action ID, the step package inputs where
 * package references are located, and the retriever that resolves package values such as paths by
 * reference ID.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class InstructionContributorContext
    {
        public InstructionContributorContext(string actionId, StepPackageInputs inputs, IPackageInformationRetriever packageInformation)
        {
            ActionId = actionId;
            Inputs = inputs;
            PackageInformation = packageInformation;
        }

        public string ActionId { get; set; }
        public StepPackageInputs Inputs { get; set; }
        public IPackageInformationRetriever PackageInformation { get; set; }
    }
}
