/*
 * Declares three async methods, one per variable set kind, that each take a set and return a set
 * of the same kind, snapshotting it only when required.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Variables
{
    /// <summary>
    /// Separate typed methods let callers keep the concrete set type without casting.
    /// </summary>
    public interface IVariableSnapshotSnapshotter
    {
        Task<ProjectVariables> SnapshotProjectVariableSetIfRequired(
            ProjectVariables variableSet,
            CancellationToken cancellationToken);

        Task<LibraryVariables> SnapshotLibraryVariableSetIfRequired(
            LibraryVariables variableSet,
            CancellationToken cancellationToken);

        Task<ProcessTemplateVariables> SnapshotProcessTemplateVariableSetIfRequired(
            ProcessTemplateVariables variableSet,
            CancellationToken cancellationToken);
    }
}
