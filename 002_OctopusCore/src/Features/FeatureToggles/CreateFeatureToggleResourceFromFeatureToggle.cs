/*
 * Converts stored feature toggle models into FeatureToggleResource message contracts. Create
 * copies the toggle's identity, slug and default state, then maps each environment through
 * CreateEnvironmentResource. That method reduces included and excluded tenants to their ids and
 * turns segments into key/value pairs. It also resolves included and excluded tenant tag ids to
 * canonical names through the injected mapper. CreateMany applies Create to each source in order.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Toggles;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.FeatureToggles
{
    internal class CreateFeatureToggleResourceFromFeatureToggle : ICreateFeatureToggleResourceFromFeatureToggle
    {
        ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateFeatureToggleResourceFromFeatureToggle(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        /// <summary>
        /// Description is set by the object initializer after construction. The environments array
        /// keeps the order in which toggle.Environments enumerates.
        /// </summary>
        public FeatureToggleResource Create(FeatureToggle toggle)
        {
            return new FeatureToggleResource(toggle.Id,
                                             toggle.SpaceId,
                                             toggle.ProjectId,
                                             toggle.Name,
                                             toggle.Slug,
                                             toggle.DefaultIsEnabled,
                                             toggle.Environments.Select(CreateEnvironmentResource).ToArray())
            {
                Description = toggle.Description
            };
        }

        public FeatureToggleResource[] CreateMany(IReadOnlyCollection<FeatureToggle> sources)
        {
            return sources.Select(Create).ToArray();
        }

        /// <summary>
        /// Included and excluded tenants and tags are mapped the same way, so both lists in the
        /// resource are shaped alike.
        /// </summary>
        FeatureToggleEnvironmentResource CreateEnvironmentResource(FeatureToggleEnvironment environment)
        {
            return new FeatureToggleEnvironmentResource(environment.FeatureToggleId,
                                                        environment.DeploymentEnvironmentId,
                                                        environment.IsEnabled,
                                                        environment.RolloutPercentage,
                                                        environment.MinimumVersion,
                                                        environment.Tenants.Select(tenant => tenant.TenantId).ToArray(),
                                                        environment.ExcludedTenants.Select(tenant => tenant.TenantId).ToArray(),
                                                        TenantTagIdsToNames(environment.TenantTags),
                                                        TenantTagIdsToNames(environment.ExcludedTenantTags),
                                                        environment.Segments.Select(s => new KeyValuePair<string, string>(s.Key, s.Value)).ToArray());
        }

        TagCanonicalName[] TenantTagIdsToNames(IReadOnlySet<FeatureToggleTenantTag> featureToggleTenantTags)
        {
            // Each tag's canonical id is resolved through the mapper and converted to a
            // TagCanonicalName. WhereNotNull drops any null results, so the array can be shorter
            // than the input set. For example, three tags with one null conversion yield two
            // names.
            return featureToggleTenantTags.Select(tag => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tag.TagCanonicalId.Value).ToTagCanonicalName()).WhereNotNull().ToArray();
        }
    }
}
