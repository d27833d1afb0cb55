/*
 * Maps variable set models to resources through overloads; the compiler picks the overload
 * matching the argument's static type.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Variables.Mapping
{
    public interface ICreateVariableSetResourceFromVariableSet
    {
        VariableSetResource Create(VariableSet source);
        DeploymentVariablesResource Create(DeploymentVariables source);
        LibraryVariablesResource Create(LibraryVariables source);
        ProjectVariablesResource Create(ProjectVariables source);
        RunbookRunVariablesResource Create(RunbookRunVariables source);
    }
}
