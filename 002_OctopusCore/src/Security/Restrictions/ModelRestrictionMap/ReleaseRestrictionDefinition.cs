/*
 * Grants release view, edit, create and delete through the matching Release permissions, scoped by
 * the release's ProjectId. GainAccessToProjectsViaTenants extends the scoping so that access to a
 * project can also come through tenants, rather than only through direct project grants.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Serilog;

#nullable enable

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ReleaseRestrictionDefinition : SpaceDocumentRestrictionDefinition<Release, ReleaseId>
    {
        public ReleaseRestrictionDefinition()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Release, ReleaseId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .View(Permission.ReleaseView)
                    .Edit(Permission.ReleaseEdit)
                    .Create(Permission.ReleaseCreate)
                    .Delete(Permission.ReleaseDelete),

                scoping => scoping.Project(m => m.ProjectId).GainAccessToProjectsViaTenants());
        }
    }
}
