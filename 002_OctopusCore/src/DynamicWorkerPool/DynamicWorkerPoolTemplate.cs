/*
 * Describes a dynamic worker pool that can be created in a space. Name and worker type are set
 * only through methods that validate them, and the constructor uses those same methods, so an
 * invalid value is rejected at construction. CreateDynamicPool combines the template's values with
 * the id, space and slug the caller supplies.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Validation;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.DynamicWorkerPool
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class DynamicWorkerPoolTemplate
    {
        /// <summary>
        /// Routing the values through ChangeName and ChangeWorkerType applies the same checks as
        /// later changes. Description is assigned without any check.
        /// </summary>
        public DynamicWorkerPoolTemplate(string name, string description, string workerType)
        {
            ChangeName(name);
            Description = description;
            ChangeWorkerType(workerType);
        }

        public string Name { get; private set; }
        public string? Description { get; set; }
        public string WorkerType { get; private set; }
        public bool IsDefault { get; set; }

        public void ChangeName(string name)
        {
            WorkerPool.ValidateName(name);
            Name = name;
        }

        public void ChangeWorkerType(string workerType)
        {
            // A null, empty or whitespace-only worker type is rejected.
            Ensure.IsNotNullOrWhitespace(workerType, nameof(WorkerType));
            WorkerType = workerType;
        }
        
        /// <summary>
        /// The space's id is converted to a space id. IsDefault is carried over unchanged.
        /// </summary>
        public WorkerPool CreateDynamicPool(string id, Space space, string slug) => new Model.WorkerPools.DynamicWorkerPool(id, space.Id.ToSpaceId(), Name, slug, Description, WorkerType, IsDefault);
    }
}
