/*
 * A single migration step, named by FileName and executed asynchronously against a shared
 * MigrationContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Git.Schema.Steps
{
    public interface IMigrationStep

    {
        string FileName { get; }
        Task Execute(MigrationContext context, CancellationToken cancellationToken);
    }
}
