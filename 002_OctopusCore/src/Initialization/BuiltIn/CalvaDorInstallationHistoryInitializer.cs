/*
 * Records which server version each node has run. At startup it reads this node's newest
 * installation history row. When that row is missing, has no version, or names a version other
 * than the running one, it inserts a new row stamped with the local time and the current version.
 * Reading and inserting share one read-committed transaction, and nothing is committed when the
 * version is unchanged.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Initialization.BuiltIn;

public class CalvaDorInstallationHistoryInitializer : IInitializeRelationalStore
{
    readonly Lazy<IServerNodeName> serverNodeName;
    readonly IClock clock;
    readonly IIdAllocator idAllocator;

    public CalvaDorInstallationHistoryInitializer(Lazy<IServerNodeName> serverNodeName, IClock clock, IIdAllocator idAllocator)
    {
        this.serverNodeName = serverNodeName;
        this.clock = clock;
        this.idAllocator = idAllocator;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(CalvaDorInstallationHistoryInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The running build's informational version is parsed as a semantic version so it can be
        // compared with the stored row's version.
        var currentVersion = new SemanticVersion(OctopusApplication.InformationalVersion);
        var nodeName = serverNodeName.Value.ServerNodeName;

        // Only the newest row for this node is compared, so older rows holding other versions
        // neither trigger nor prevent an insert.
        var latest = await transaction
            .Query<CalvaDorInstallationHistory>()
            .Where(i => i.Node == nodeName)
            .OrderByDescending(i => i.Installed)
            .FirstOrDefaultAsync(cancellationToken);

        // The null-conditional sends both a node with no history and a row with no version down
        // the insert path; a stored 3.1.0 against a running 3.2.0 inserts as well.
        if (latest?.Version == null || latest.Version != currentVersion)
        {
            var id = await idAllocator.AllocateIdAsync<CalvaDorInstallationHistory, string>(cancellationToken);

            var history = new CalvaDorInstallationHistory(id, nodeName, clock.GetLocalTime(), currentVersion);
            await transaction.InsertAsync(history, cancellationToken);
            // The commit is reached only on the insert path.
            await transaction.CommitAsync(cancellationToken);
        }
    }
}
