using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

/// <summary>
/// Retrieves variables
/// </summary>
public interface IVariableService
{
    /// <summary>
    /// Get the variables within the runbook snapshot
    /// </summary>
    /// <param name="runbookSnapshot">The snapshot</param>
    /// <returns>
    /// Item 1: your variables; Item 2: sensitive variables
    /// </returns>
    Task<(VariableCollection projectVariables, VariableCollection libraryVariables)> GetVariables(RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the project variables, for the last release in the channel and project
    /// </summary>
    /// <param name="projectReference">The project reference to retrieve variables from</param>
    /// <returns>
    /// Item 1: your variables; Item 2: sensitive variables
    /// </returns>
    Task<(VariableCollection projectVariables, VariableCollection libraryVariables)> GetVariables(ProjectReference projectReference, CancellationToken cancellationToken);

    /// <summary>
    /// Run the same methods as <see cref="VariableService"/> but run them as if they were the system.
    /// </summary>
    IVariableService AsUserWithAllPermissions();
}
