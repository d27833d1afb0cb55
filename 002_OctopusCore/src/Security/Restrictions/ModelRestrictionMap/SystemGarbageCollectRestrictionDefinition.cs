/*
 * Lets holders of AdministerSystem create system garbage collection requests, while viewing,
 * editing and deleting those requests are reserved for the system itself. A user with the
 * permission can therefore file a request but cannot read it back or remove it through these
 * rules.
 */
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SystemGarbageCollectRestrictionDefinition : SystemDocumentRestrictionDefinition<SystemGarbageCollectionRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SystemGarbageCollectionRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions.OnlySystemCanView()
                                                                                   .OnlySystemCanEdit()
                                                                                   .Create(Permission.AdministerSystem)
                                                                                   .OnlySystemCanDelete());
        }
    }
}
