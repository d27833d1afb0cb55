/*
 * Adds a substitute-in-files instruction when a package reference's JSON lists
 * substituteInFiles.targetFiles, passing those entries along with the reference's extracted-path
 * variable.
 */
using Newtonsoft.Json.Linq;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public class SubstituteInFilesInstructionContributor : InstructionContributor
{
    /// <summary>
    /// Both levels are checked with null-conditional access, so a missing substituteInFiles object
    /// returns false instead of throwing.
    /// </summary>
    public override bool CanContribute(JToken packageToken) => packageToken["substituteInFiles"]?["targetFiles"] != null;

    public override Instruction Contribute(JToken packageToken, string referenceId, InstructionContributorContext context)
    {
        // Relies on CanContribute having confirmed this path first; if it is called alone, a
        // missing key can throw.
        var filesToSubstitute = packageToken["substituteInFiles"]!["targetFiles"]!.ToObject<string[]>();

        return new SubstituteInFilesCommandInstruction(new SubstituteInFilesCommandInputs(SpecialVariables.Action.Packages.ExtractedPath(referenceId),
            filesToSubstitute!));
    }
}

public class SubstituteInFilesCommandInputs(string targetPathVariable, string[] filesToTarget)
{
    public string TargetPathVariable { get; set; } = targetPathVariable;
    public string[] FilesToTarget { get; set; } = filesToTarget;
}

public class SubstituteInFilesCommandInstruction(SubstituteInFilesCommandInputs inputs) :
    CalamariInstruction<SubstituteInFilesCommandInputs>("substitute-in-files", inputs);
