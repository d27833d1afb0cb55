/*
 * Lets an object add its own variables into a shared variable collection.
 */
using Octopus.Variables;

namespace Octopus.Core.Model.Variables;

public interface IContributeVariables
{
    void ContributeVariables(VariableCollection variables);
}
