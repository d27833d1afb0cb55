using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.CompliancePolicies.Bff;

public partial class GetAllCompliancePolicySummariesBffRequestHandler
{
    /// <summary>
    /// The highest published version (compared as semantic versions) of each of the policies, by slug.
    /// Policies that were never published have no entry.
    /// </summary>
    async Task<IReadOnlyDictionary<string, CompliancePolicyVersion>> LoadLatestPublishedVersions(CompliancePolicy[] policies, CancellationToken cancellationToken)
    {
        var slugs = policies.Select(p => p.Slug).Distinct().ToArray();
        if (slugs.Length == 0)
            return new Dictionary<string, CompliancePolicyVersion>();

        var versions = await policyVersionsStore.Query()
            .Where(v => slugs.Contains(v.PolicySlug))
            .ToListAsync(cancellationToken);

        return versions
            .GroupBy(v => v.PolicySlug)
            .ToDictionary(g => g.Key, g => g.MaxBy(v => new SemanticVersion(v.Version))!);
    }

    /// <summary>
    /// The active version of each of the policies, by slug. Policies with no active version have no entry.
    /// </summary>
    async Task<IReadOnlyDictionary<string, ActiveCompliancePolicyVersion>> LoadActiveVersions(CompliancePolicy[] policies, CancellationToken cancellationToken)
    {
        var slugs = policies.Select(p => p.Slug).Distinct().ToArray();
        if (slugs.Length == 0)
            return new Dictionary<string, ActiveCompliancePolicyVersion>();

        var activeVersions = await activePolicyVersionsStore.Query()
            .Where(a => slugs.Contains(a.PolicySlug))
            .ToListAsync(cancellationToken);

        return activeVersions
            .GroupBy(a => a.PolicySlug)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.ActivatedDate).First());
    }
}
