/*
 * Turns package references into extract-package Calamari instructions. The contributor accepts any
 * token. It reads the package path for the reference ID from the context's package information. It
 * pairs that path with the output variable name under which the extracted path is published.
 */
using Newtonsoft.Json.Linq;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class ExtractPackageInstructionContributor : InstructionContributor
    {
        public override bool CanContribute(JToken packageToken)
        {
            // Accepts all tokens, so each package reference the coordinator finds gets an extract
            // instruction.
            return true;
        }

        public override Instruction Contribute(JToken packageReference, string referenceId, InstructionContributorContext context)
        {
            return new ExtractPackageCommandInstruction(new ExtractPackageCommandInputs(
                context.PackageInformation.GetValue(referenceId, "PackagePath"),
                SpecialVariables.Action.Packages.ExtractedPath(referenceId)
            ));
        }
    }

    public class ExtractPackageCommandInputs
    {
        public ExtractPackageCommandInputs(string pathToPackage, string extractedToPathOutputVariableName)
        {
            this.PathToPackage = pathToPackage;
            this.ExtractedToPathOutputVariableName = extractedToPathOutputVariableName;
        }

        public string PathToPackage { get; set; }
        public string ExtractedToPathOutputVariableName { get; set; }
    }

    public class ExtractPackageCommandInstruction : CalamariInstruction<ExtractPackageCommandInputs>
    {
        /// <summary>
        /// The command name is fixed, so every instance carries the same Calamari command with only
        /// its inputs differing.
        /// </summary>
        public ExtractPackageCommandInstruction(ExtractPackageCommandInputs inputs) : base("extract-package", inputs)
        {
        }
    }
}
