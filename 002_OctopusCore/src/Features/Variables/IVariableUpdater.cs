using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Variables;

/// <summary>
/// Responsible for applying incoming variable changes to the database. Database is modified (this is not an SCR).
/// </summary>
public interface IVariableUpdater
{
    /// <summary>
    /// Compares the current variable set to updated variable set and applies changes if required.<br/>
    /// No saving is performed here, the current variable set is to be saved after update is called.
    /// Change descriptions are added their respective parents. 
    /// </summary>
    /// <param name="currentVariableSet">The current variable set</param>
    /// <param name="updatedVariableSet">The variable set to apply to the current set</param>
    /// <param name="cancellationToken">The cancellation token</param>
    Task Update(VariableSet currentVariableSet, VariableSetResource updatedVariableSet, CancellationToken cancellationToken);
}
