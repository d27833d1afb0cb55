/*
 * Command to change one tenant in a space: its name, slug, description, disabled flag, tags and
 * per-project environment IDs. ModifyTenantResponse answers it. Only Id, Name and SpaceId come
 * through the constructor; every other field keeps its default unless set afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyTenantCommand : ICommand<ModifyTenantCommand, ModifyTenantResponse>, ISpaceScoped
    {
        /// <summary>
        /// Starts as an empty collection, so a command built without tags carries none rather than
        /// null.
        /// </summary>
        [Optional]
        public ReadOnlyReferenceCollection TenantTags { get; set; } = new ReadOnlyReferenceCollection();

        /// <summary>
        /// Maps each project ID to a read-only collection of environment IDs. It starts as an empty
        /// dictionary, so it is non-null unless explicitly set to null.
        /// </summary>
        [Optional]
        public IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; } =
            new Dictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>();

        protected ModifyTenantCommand()
        {
        }

        public ModifyTenantCommand(TenantId id,
            string name,
            SpaceId spaceId)
        {
            Id = id;
            Name = name;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId Id { get; set; } = null!;

        [Required]
        public string Name { get; set; } = null!;

        [Optional]
        public string? Slug { get; set; }

        [Optional]
        public bool IsDisabled { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Optional]
        public string? Description { get; set; }
    }
}
