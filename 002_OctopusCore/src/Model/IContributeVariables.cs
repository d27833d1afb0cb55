/*
 * Lets a model object write its own values into a shared VariableDictionary.
 */
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
	public interface IContributeVariables
	{
		void ContributeVariables(VariableDictionary variables);
	}
}
