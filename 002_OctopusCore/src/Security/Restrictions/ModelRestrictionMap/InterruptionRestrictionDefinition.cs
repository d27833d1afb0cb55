/*
 * Builds layered access rules for Interruption documents by chaining two conventional restrictions
 * and one custom restriction with And(). The first layer ties viewing to InterruptionView within
 * the interruption's project, environment and tenant. InterruptionUpdateRestriction adds its own
 * checks. The last layer limits creation and deletion to the system and leaves view and edit open.
 */
using System;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class InterruptionRestrictionDefinition : SpaceDocumentRestrictionDefinition<Interruption, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Interruption, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.View(Permission.InterruptionView).EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(),
                                            scoping => scoping
                                                       .Project(p => p.ProjectId)
                                                       .Environment(m => m.EnvironmentId)
                                                       .Tenant(m => m.TenantId))
                .And().AddCustomRestriction<InterruptionUpdateRestriction>()
                .And().AddConventionalRestriction(conventions => conventions
                                                                 .ViewIsUnrestricted()
                                                                 .EditIsUnrestricted()
                                                                 .OnlySystemCanCreate()
                                                                 .OnlySystemCanDelete(),
                                                  scoping => scoping.NotScoped());
        }
    }
}
