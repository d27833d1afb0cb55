/*
 * Restricts CacheKey system documents to the builder's SystemRunnerOnly rule.
 */
using Octopus.Core.Infrastructure.Caching;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CacheKeyDocumentRestriction : SystemDocumentRestrictionDefinition<CacheKey, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CacheKey, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
