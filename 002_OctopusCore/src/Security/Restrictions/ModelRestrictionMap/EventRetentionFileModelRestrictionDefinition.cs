/*
 * Declares conventional permissions for EventRetentionFileModel documents. Viewing needs
 * EventRetentionView and deleting needs EventRetentionDelete. Creating and editing are reserved to
 * the system itself, so users can read and remove these files but never author or change them.
 */
using Octopus.Core.Features.EventRetention;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class EventRetentionFileModelRestrictionDefinition : SystemDocumentRestrictionDefinition<EventRetentionFileModel, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<EventRetentionFileModel, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions =>
            {
                return conventions.View(Permission.EventRetentionView)
                                  .OnlySystemCanEdit()
                                  .OnlySystemCanCreate()
                                  .Delete(Permission.EventRetentionDelete);
            });
        }
    }
}
