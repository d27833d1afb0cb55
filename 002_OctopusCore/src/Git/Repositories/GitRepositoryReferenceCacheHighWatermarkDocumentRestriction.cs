/*
 * Limits these watermark documents, keyed by string ID, to the builder's SystemRunnerOnly access
 * rule.
 */
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Git.Repositories;

public class GitRepositoryReferenceCacheHighWatermarkDocumentRestriction : SystemDocumentRestrictionDefinition<GitRepositoryReferenceCacheHighWatermark, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GitRepositoryReferenceCacheHighWatermark, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemRunnerOnly();
    }
}
