/*
 * Registers ThrowingSystemDocumentRestriction as the only restriction for step package documents,
 * keyed by StepPackageDocumentId, so access decisions come from that restriction rather than from
 * permission conventions.
 */
using Octopus.Core.Infrastructure.StepPackages;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class StepPackageRestrictionDefinition : SystemDocumentRestrictionDefinition<StepPackageDocument, StepPackageDocumentId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<StepPackageDocument, StepPackageDocumentId> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<StepPackageDocument>>();
        }
    }
}
