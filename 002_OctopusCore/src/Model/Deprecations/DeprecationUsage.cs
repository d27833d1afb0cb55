/*
 * Counts how often a deprecated item, identified by a DeprecationUsageId, has been used. The count
 * starts at zero and is raised one at a time through IncrementUsage.
 */
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Deprecations
{
    [SkipAutomaticAuditing]
    public class DeprecationUsage : IId<DeprecationUsageId>
    {
        /// <summary>
        /// Leaves Id unset, while Usages starts at zero with either constructor.
        /// </summary>
        protected DeprecationUsage()
        {
        }

        public DeprecationUsage(DeprecationUsageId id)
        {
            Id = id;
        }

        public DeprecationUsageId Id { get; private set; }

        public int Usages { get; private set; }

        public void IncrementUsage()
        {
            Usages++;
        }
    }
}
