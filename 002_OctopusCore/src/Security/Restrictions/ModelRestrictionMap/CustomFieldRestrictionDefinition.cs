/*
 * Sets the permission rules for custom fields within a space. Anyone may view them, but editing,
 * creating and deleting need the tag set edit, create and delete permissions. No further scoping
 * limits which custom fields a permission covers.
 */
using Octopus.Core.Features.CustomFields;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CustomFieldRestrictionDefinition : SpaceDocumentRestrictionDefinition<CustomField, CustomFieldId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<CustomField, CustomFieldId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .ViewIsUnrestricted()
                    .Edit(Resources.Permission.TagSetEdit)
                    .Create(Resources.Permission.TagSetCreate)
                    .Delete(Resources.Permission.TagSetDelete),
                scoping => scoping.NotScoped());
        }
    }
}
