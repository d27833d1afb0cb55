/*
 * Maps a stored static worker pool to its API resource; unlike the dynamic mapping it carries
 * CanAddWorkers and has no WorkerType.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.Mapping
{
    static class StaticWorkerPoolExtensionMethods
    {
        /// <summary>
        /// Null or empty Description and Name become an empty string; metadata supplies
        /// LastModifiedBy and LastModifiedOn, and links come from the shared generator.
        /// </summary>
        public static StaticWorkerPoolResource ToStaticWorkerPoolResource(this StaticWorkerPool source)
        {
            var metadata = source.GetMetadata();
            return new StaticWorkerPoolResource
            {
                Id = source.Id,
                CanAddWorkers = source.CanAddWorkers,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                IsDefault = source.IsDefault,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Slug = source.Slug,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                WorkerPoolType = source.WorkerPoolType,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = WorkerPoolResourceLinksGenerator.GenerateWorkerPoolResourceLinkCollection(source)
            };
        }
    }
}
