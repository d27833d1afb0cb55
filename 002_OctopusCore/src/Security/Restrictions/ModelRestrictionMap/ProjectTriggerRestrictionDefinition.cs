/*
 * Defines access to project triggers in two layers. The custom restriction checks the environments
 * and tenants the trigger targets. The conventional restriction requires TriggerView, TriggerEdit,
 * TriggerCreate or TriggerDelete for the operation.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using ProjectTrigger = Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ProjectTriggerRestrictionDefinition : SpaceDocumentRestrictionDefinition<ProjectTrigger, string>
    {
        /// <summary>
        /// The conventional permissions are scoped by the trigger's ProjectId, so they are
        /// evaluated against the project that owns the trigger. The custom restriction is added
        /// before them and chained with And().
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ProjectTrigger, string> restrictionBuilder) => restrictionBuilder
            .AddCustomRestriction<ProjectTriggerEnvironmentsRestriction>()
            .And()
            .AddConventionalRestriction(convention => convention
                    .View(Permission.TriggerView)
                    .Edit(Permission.TriggerEdit)
                    .Create(Permission.TriggerCreate)
                    .Delete(Permission.TriggerDelete),
            scoping => scoping
                  .Project(m => m.ProjectId)
            );
    }
}
