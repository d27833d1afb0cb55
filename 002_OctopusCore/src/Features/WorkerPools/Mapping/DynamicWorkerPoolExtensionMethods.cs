/*
 * Maps a stored dynamic worker pool to its API resource, copying its fields, its last-modified
 * metadata and its self and Workers links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.Mapping
{
    using DynamicWorkerPool = Octopus.Core.Model.WorkerPools.DynamicWorkerPool;
    static class DynamicWorkerPoolExtensionMethods
    {
        /// <summary>
        /// Description, Name and WorkerType come out as an empty string when null or empty, so the
        /// resource never carries null for them; Slug and the other fields are copied as they are.
        /// </summary>
        public static DynamicWorkerPoolResource ToDynamicWorkerPoolResource(this DynamicWorkerPool source)
        {
            // Supplies LastModifiedBy and LastModifiedOn for the resource.
            var metadata = source.GetMetadata();
            return new DynamicWorkerPoolResource
            {
                Id = source.Id,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                IsDefault = source.IsDefault,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Slug = source.Slug,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                WorkerPoolType = source.WorkerPoolType,
                WorkerType = !string.IsNullOrEmpty(source.WorkerType) ? source.WorkerType : string.Empty,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = WorkerPoolResourceLinksGenerator.GenerateWorkerPoolResourceLinkCollection(source)
            };
        }
    }
}
