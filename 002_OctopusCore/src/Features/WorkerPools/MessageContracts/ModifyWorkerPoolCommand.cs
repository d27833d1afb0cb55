/*
 * Command carrying the new state of an existing worker pool in a space: name, description, default
 * flag, slug and, for dynamic pools, a worker type; it is answered with ModifyWorkerPoolResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class ModifyWorkerPoolCommand : ICommand<ModifyWorkerPoolCommand, ModifyWorkerPoolResponse>, ISpaceScoped
    {
        protected ModifyWorkerPoolCommand()
        {
        }

        public ModifyWorkerPoolCommand(SpaceId spaceId, WorkerPoolId id, string name, bool isDefault)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            IsDefault = isDefault;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public WorkerPoolId Id { get; set; } = null!;

        [Required]
        public string Name { get; set; } = null!;

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// IsDefault is a non-nullable bool, so an omitted value arrives as false; the handler
        /// treats false on the current default pool as an error.
        /// </summary>
        [Required]
        public bool IsDefault { get; set; }

        [Optional]
        public string? Slug { get; set; }

        [Optional]
        public string? WorkerType { get; set; }
    }
}
