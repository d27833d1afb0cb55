/*
 * Adds a structured-config-variables instruction for a package reference whose JSON sets
 * structuredConfigVariables to true.
 */
using Newtonsoft.Json.Linq;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public class StructuredConfigVariablesInstructionContributor : InstructionContributor
{
    /// <summary>
    /// The property must exist and convert to true; when it is absent or false, no instruction is
    /// added.
    /// </summary>
    public override bool CanContribute(JToken packageToken) =>
        packageToken["structuredConfigVariables"] is { } structuredConfigVariables &&
        structuredConfigVariables.ToObject<bool>();

    public override Instruction Contribute(JToken packageToken, string referenceId, InstructionContributorContext context)
    {
        // The target is the extracted-path special variable for this package reference.
        return new StructuredConfigVariablesCommandInstruction(new StructuredConfigVariablesCommandInputs(SpecialVariables.Action.Packages.ExtractedPath(referenceId)));
    }
}

public class StructuredConfigVariablesCommandInputs(string targetPathVariable)
{
    public string TargetPathVariable { get; set; } = targetPathVariable;
}

public class StructuredConfigVariablesCommandInstruction(StructuredConfigVariablesCommandInputs inputs) :
    CalamariInstruction<StructuredConfigVariablesCommandInputs>("structured-config-variables", inputs);
