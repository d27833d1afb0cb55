using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// An item in community action template feed can be viewed by anyone.
/// Authorization for using the item will be specified via its permissions.
/// </summary>
public class CommunityActionTemplateRestrictionDefinition : SystemDocumentRestrictionDefinition<
    CommunityActionTemplate,
    string>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISystemRestrictionBuilder<CommunityActionTemplate, string> restrictionBuilder)
    {
        // Anyone may read feed entries, but only the system writes them, so users cannot alter
        // templates.
        return restrictionBuilder.AddConventionalRestriction(conventions =>
            conventions
                .ViewIsUnrestricted()
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
    }
}
