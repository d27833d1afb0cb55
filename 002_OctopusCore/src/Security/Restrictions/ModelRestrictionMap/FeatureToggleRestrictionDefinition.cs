/*
 * Decides who may view and change feature toggles within a space. Viewing needs ProjectView on the
 * toggle's project, which can also be reached through tenants, while the conventional rule sets no
 * permission for edit, create or delete. Those three go through FeatureToggleEditRestriction,
 * which asks for FeatureToggleEdit on the project and on the environments a change touches.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class FeatureToggleRestrictionDefinition: SpaceDocumentRestrictionDefinition<FeatureToggle, FeatureToggleId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<FeatureToggle, FeatureToggleId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.ProjectView).EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(),
                    scoping => scoping
                        .Project(m => m.ProjectId)
                        .GainAccessToProjectsViaTenants())
                .And()
                .AddCustomRestriction<FeatureToggleEditRestriction>();
        }
    }
    
    /// <summary>
    /// Names FeatureToggleEdit, scoped by projects and environments, as the permission this
    /// restriction uses; CheckAccess passes exactly those two scopes.
    /// </summary>
    [ApplicableSpacePermissions(Permission.FeatureToggleEdit, PermissionScoping.Projects | PermissionScoping.Environments)]
    public class FeatureToggleEditRestriction : SpaceDocumentRestriction<FeatureToggle>
    {
        public override RestrictionResult CanCreate(FeatureToggle model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A new toggle touches every environment it lists, so each one is checked.
            return CheckAccess(principal, model.ProjectId, model.Environments.Select(e => e.DeploymentEnvironmentId));
        }

        public override RestrictionResult CanUpdate(FeatureToggle model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The stored version lets an update check only the environments the change affects.
            var previous = queryExecutor.GetUnmodifiedOriginalDocument<FeatureToggle, FeatureToggleId>(model);

            // With no stored version, the update is checked like a create.
            if (previous is null)
                return CanCreate(model, principal, queryExecutor);

            var previousEnvironments = previous.Environments;
            var proposedEnvironments = model.Environments;
            var affectedEnvironments = new HashSet<DeploymentEnvironmentId>();
            // The set collects entries that are new or changed here and entries that were removed
            // or changed on the next line, compared on all values; the HashSet keeps each id once.
            // Example: A unchanged, B changed, C added gives {B, C}, so A is not checked.
            affectedEnvironments.AddRange(proposedEnvironments.Except(previousEnvironments, FeatureToggleEnvironment.AllValuesComparer).Select(te => te.DeploymentEnvironmentId));
            affectedEnvironments.AddRange(previousEnvironments.Except(proposedEnvironments, FeatureToggleEnvironment.AllValuesComparer).Select(te => te.DeploymentEnvironmentId));

            // Changing the slug affects every environment the toggle was in before, even those
            // whose entries are unchanged.
            if (previous.Slug != model.Slug)
                affectedEnvironments.AddRange(previous.Environments.Select(e => e.DeploymentEnvironmentId));

            return CheckAccess(principal, model.ProjectId, affectedEnvironments);
        }

        public override RestrictionResult CanDelete(FeatureToggle model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CheckAccess(principal, model.ProjectId, model.Environments.Select(e => e.DeploymentEnvironmentId));
        }

        /// <summary>
        /// All three operations share this check, which runs FeatureToggleEdit against the project
        /// and environments and turns the result into a RestrictionResult.
        /// </summary>
        static RestrictionResult CheckAccess(ISpacePartitionPrincipal principal, ProjectId projectId, IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            return principal.When
                .Using(Permission.FeatureToggleEdit)
                .ForProject(projectId)
                .ForEnvironments(environmentIds.ToArray())
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.FeatureToggleEdit);
        }
    }
}
