/*
 * Declares two async loaders that build a VariableCollection for creating a release or a runbook
 * snapshot. Both take the same project reference, process, principal, query executor and snapshot;
 * they differ only in taking a Channel or a Runbook.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Variables;

namespace Octopus.Core.Features.Projects.Releases;

public interface IReleaseAndRunbookSnapshotCreationVariableLoader
{
    Task<VariableCollection> LoadForProject(
        ProjectReference projectReference,
        Channel channel,
        IProcess process,
        IOctopusPrincipal octopusPrincipal,
        IOctopusQueryExecutor queryExecutor,
        ISnapshot snapshot,
        CancellationToken cancellationToken
    );

    Task<VariableCollection> LoadForRunbook(
        ProjectReference projectReference,
        Runbook runbook,
        IProcess process,
        IOctopusPrincipal octopusPrincipal,
        IOctopusQueryExecutor queryExecutor,
        ISnapshot snapshot,
        CancellationToken cancellationToken
    );
}
