/*
 * Base for mappers that turn a step package's inputs into a delta of properties and variables for
 * a redirected action type. MapFromStepPackage reparses the inputs' string form as a JObject and
 * passes it to the subclass's MapInputsFromStepPackage. AddMappedDelta is the helper for recording
 * values.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;

internal abstract class BaseStepPackageReplacementActionMapper : IStepPackageReplacementActionMapper
{
    public abstract string StepPackageActionType { get; }
    public abstract int StepPackageMajorVersion { get; }
    public abstract string RedirectedActionType { get; }

    public MappedDelta MapFromStepPackage(StepPackageInputs inputs, VariableCollection variables)
    {
        var inputsJObject = JObject.Parse(inputs.ToString());
        return MapInputsFromStepPackage(inputsJObject, variables);
    }

    protected abstract MappedDelta MapInputsFromStepPackage(JObject inputsJObject, VariableCollection variables);

    protected static void AddMappedDelta(MappedDelta mappedDelta, string name, string value)
    {
        // Writes the same name and value to both the properties and the variables, so Properties
        // must be non-null here even though the record allows null.
        mappedDelta.Properties!.Add(name, new PropertyValue(value));
        mappedDelta.Variables.Add(name, value);
    }
}
