/*
 * Adds the project's id, name and slug to a variable collection under the special project variable
 * names.
 */
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    public partial class Project : Variables.IContributeVariables, Variables.IHaveVariables
    {
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Project.Id, Id);
            variables.Add(SpecialVariables.Project.Name, Name);
            variables.Add(SpecialVariables.Project.Slug, Slug);
        }
    }
}
