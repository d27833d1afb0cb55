/*
 * Message contract for changing an existing scoped user role. The role's id, user role and team
 * are required, while the space and the four scope collections are optional. Unlike the create
 * command, Id is a plain string rather than a typed id, and there is no explicit constructor.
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
    public class ModifyScopedUserRoleCommand : ICommand<ModifyScopedUserRoleCommand, ModifyScopedUserRoleResponse>,
        ICanHaveScopeRestrictions
    {
        [Optional] public SpaceId? SpaceId { get; set; }

        [Required] public string Id { get; set; }

        [Required] public string UserRoleId { get; set; }
        [Required] public string TeamId { get; set; }

        /// <summary>
        /// The handler passes each scope collection to the model's Change…InScope methods, so an
        /// omitted collection is sent as the empty default.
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
