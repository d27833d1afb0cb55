/*
 * Chains three custom restrictions on FeaturesConfiguration documents with And. The first vetoes
 * turning on the Built-in Worker without AdministerSystem. The other two are
 * OnlySystemAdministratorsCanEnableConfigureFeedsWithSmbAndLocalPaths and
 * OnlySystemConfiguratorsCanModifyDataRestriction for the same type.
 */
using Octopus.Core.Model.Features;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class FeaturesConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<FeaturesConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<FeaturesConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<OnlySystemAdministratorsCanEnableBuiltInWorker>()
                                     .And()
                                     .AddCustomRestriction<OnlySystemAdministratorsCanEnableConfigureFeedsWithSmbAndLocalPaths>()
                                     .And()
                                     .AddCustomRestriction<OnlySystemConfiguratorsCanModifyDataRestriction<FeaturesConfiguration>>();
        }
    }
}
