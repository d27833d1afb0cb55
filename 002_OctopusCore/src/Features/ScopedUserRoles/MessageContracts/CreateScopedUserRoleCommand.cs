/*
 * Message contract for creating a scoped user role. The user role and team are required, while the
 * space and the four scope collections (projects, environments, tenants, project groups) are
 * optional. Every scope collection starts empty, so a command that sets none of them carries empty
 * lists rather than nulls.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class CreateScopedUserRoleCommand : ICommand<CreateScopedUserRoleCommand, CreateScopedUserRoleResponse>,
        ICanHaveScopeRestrictions
    {
        /// <summary>
        /// The protected parameterless constructor leaves UserRoleId and TeamId unset; code outside
        /// subclasses must use the two-argument constructor.
        /// </summary>
        protected CreateScopedUserRoleCommand()
        {
        }

        public CreateScopedUserRoleCommand(string userRoleId, string teamId)
        {
            UserRoleId = userRoleId;
            TeamId = teamId;
        }

        [Optional] public SpaceId? SpaceId { get; set; }
        [Required] public string UserRoleId { get; set; }
        [Required] public string TeamId { get; set; }

        /// <summary>
        /// Initialised to an empty collection so an omitted project scope arrives as an empty list,
        /// unless a caller assigns null.
        /// </summary>
        [Optional]
        public ReferenceCollection<ProjectId> ProjectIds { get; set; } = new ReferenceCollection<ProjectId>();

        [Optional]
        public ReferenceCollection<DeploymentEnvironmentId>
            EnvironmentIds { get; set; } = new ReferenceCollection<DeploymentEnvironmentId>();

        [Optional] public ReferenceCollection<TenantId> TenantIds { get; set; } = new ReferenceCollection<TenantId>();

        [Optional]
        public ReferenceCollection<ProjectGroupId>
            ProjectGroupIds { get; set; } = new ReferenceCollection<ProjectGroupId>();
    }
}
