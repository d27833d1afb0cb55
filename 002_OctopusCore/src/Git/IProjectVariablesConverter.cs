using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Git;

/// <summary>
/// Call AssertCanConvertProjectVariablesToGit before Convert, because library variable set
/// references are not converted.
/// </summary>
public interface IProjectVariablesConverter
{
    /// <summary>
    /// If the given project has library variable sets applied, conversion is not possible due to lack of information.
    /// </summary>
    /// <exception cref="OctopusValidationException"></exception>
    void AssertCanConvertProjectVariablesToGit(Project project);

    /// <summary>
    /// Converts variables from the format <see cref="ProjectVariables"/> uses to the format used by <see cref="GitProjectVariables"/>.<br/>
    /// Notes;
    ///
    /// 1. The conversion is not lossless, and variables that exist across multiple environments without a default may be duplicated.<br/>
    /// 2. This method intentionally does not try to combine <see cref="LibraryVariableSet"/> references since the information in the model is insufficient to convert it to the Git format.
    /// </summary>
    /// <returns>Item 1 = Variable set, Item 2 = Sensitive variables set</returns>
    (ReadOnlyVariableCollection ProjectVariables, ReadOnlyVariableCollection ProjectVariablesToConvert) Convert(ReadOnlyVariableCollection variables);
}
