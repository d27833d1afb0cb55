/*
 * Leaves viewing of ExperiencesConfiguration documents open and requires the AdministerSystem
 * permission to edit, create or delete them.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Model.Experiences;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{

    public class ExperiencesConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ExperiencesConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ExperiencesConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions =>
            {
                // Reading takes no permission in this chain, unlike the three write operations,
                // which all share the single AdministerSystem permission.
                return conventions.ViewIsUnrestricted()
                                  .Edit(Permission.AdministerSystem)
                                  .Create(Permission.AdministerSystem)
                                  .Delete(Permission.AdministerSystem);
            });
        }
    }

}
