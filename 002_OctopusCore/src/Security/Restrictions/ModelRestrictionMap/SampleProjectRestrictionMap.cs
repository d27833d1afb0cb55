/*
 * Sets access to sample project records in a space. Viewing needs ProcessView and creating needs
 * ProjectCreate, while editing and deleting are left to the system.
 */
using Octopus.Core.Features.SampleProjects.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.SampleProjects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SampleProjectRestrictionMap : SpaceDocumentRestrictionDefinition<SampleProject, SampleProjectId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SampleProject, SampleProjectId> restrictionBuilder)
        {
            // The second lambda marks the record as not scoped, so these permissions are not
            // narrowed by any project, environment or tenant.
            return restrictionBuilder.AddConventionalRestriction(conventions =>
                                     conventions.View(Permission.ProcessView)
                                                .OnlySystemCanEdit()
                                                .Create(Permission.ProjectCreate)
                                                .OnlySystemCanDelete(), 
                                 scoping => scoping.NotScoped());
        }
    }
}
