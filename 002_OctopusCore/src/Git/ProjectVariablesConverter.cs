/*
 * Splits a project's variables in two: sensitive ones stay as project variables and non-sensitive
 * ones are returned for conversion to Git. A separate check first confirms the project is already
 * on Git and its variables have not been moved yet.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Git;

public class ProjectVariablesConverter : IProjectVariablesConverter
{
    /// <summary>
    /// Only sensitivity decides this. Every non-sensitive declaration is convertible.
    /// </summary>
    static bool IsConvertable(VariableDeclaration variableDeclaration)
    {
        return !variableDeclaration.IsSensitive;
    }

    void IProjectVariablesConverter.AssertCanConvertProjectVariablesToGit(Project project)
    {
        // Either failed precondition throws a DomainException: the project's persistence is not
        // Git yet, or its variables are already flagged as stored in Git.
        if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
            throw new DomainException("Unable to convert project variables to Git. The project must be converted to Git first!");
        if (gitPersistenceSettings.ConversionState.VariablesAreInGit)
            throw new DomainException("Unable to convert project variables to Git. The project variable have already been converted!");
    }

    (ReadOnlyVariableCollection ProjectVariables, ReadOnlyVariableCollection ProjectVariablesToConvert) IProjectVariablesConverter.Convert(ReadOnlyVariableCollection variables)
    {
        var convertedVariables = new VariableCollection(variables.Where(variable => !IsConvertable(variable)));
        // The convertible set is sorted by name, which gives it a stable order, while the other
        // set keeps its input order. An empty input yields two empty collections.
        var variablesToConvert = new VariableCollection(variables.Where(variable => IsConvertable(variable)).OrderBy(variable => variable.Name));
        
        return (convertedVariables.AsReadOnly(), variablesToConvert.AsReadOnly());
    }
}
