/*
 * Guards deployment settings in a space with project permissions: ProjectView to read and
 * ProjectEdit to change. Only the system may create or delete settings, which are scoped by
 * ProjectId.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentSettingsRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentSettings, DeploymentSettingsIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentSettings, DeploymentSettingsIdentifier> restrictionBuilder)
    {
        // Because create and delete are system-only, users can change existing settings but cannot
        // add or remove them.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions
                    .View(Permission.ProjectView)
                    .Edit(Permission.ProjectEdit)
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete(),
                scoping => scoping
                    .Project(m => m.ProjectId).GainAccessToProjectsViaTenants());
    }
}
