using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.CompliancePolicies;

public partial class ExecutionCompliancePolicyTaskPrecondition
{
    // Loads the policy version each active record points at. A failure is handed back as a value,
    // so Check can record a skipped evaluation and let the task run.
    async Task<CompliancePolicies> LoadActivePolicies(CancellationToken cancellationToken)
    {
        try
        {
            var versionIds = await activePoliciesStore
                .AsUserWithAllPermissions("Compliance Policy consumers don't require PlatformHubView")
                .Query()
                .Select(a => a.VersionId)
                .ToListAsync(cancellationToken);

            if (versionIds.Count == 0)
            {
                return CompliancePolicies.Create([]);
            }

            var versions = await policyVersionsStore
                .AsUserWithAllPermissions("Compliance Policy consumers don't require PlatformHubView")
                .TryGetManyAsync(versionIds, cancellationToken);

            return CompliancePolicies.Create(versions);
        }
        catch (Exception ex)
        {
            return CompliancePolicies.UnableToLoad(ex);
        }
    }
}
