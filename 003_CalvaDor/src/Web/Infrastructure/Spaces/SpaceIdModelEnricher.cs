/*
 * Sets the SpaceId of a model that implements IHaveSpace from the current partitions, checking it
 * against the mapped resource when more than one space applies.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpaceIdModelEnricher<TResource, TModel> : IModelEnricher<TResource, TModel>
        where TResource : class
        where TModel : class
    {
        private readonly IAllSpacePartitions allSpacePartitions;

        public SpaceIdModelEnricher(IAllSpacePartitions allSpacePartitions)
        {
            this.allSpacePartitions = allSpacePartitions;
        }

        public void EnrichModel(TModel model, TResource resource)
        {
            if (!(model is IHaveSpace modelSpace))
                return;

            // Each specific partition yields its space id and the system partition yields null, so
            // a null id stands for the system partition.
            var spaceIds = allSpacePartitions.All().Select(partition => partition.Visit(spacePartition => spacePartition.Space.Id,
                systemPartition => null)).ToArray();
            
            // With exactly one partition its id is used and the resource is ignored. With zero or
            // several partitions, the resource's SpaceId must be among the ids: partitions A and B
            // with a resource in C throws.
            if (spaceIds.Length == 1)
            {
                modelSpace.SpaceId = spaceIds[0];
                return;
            }

            if (!(resource is IHaveSpaceResource spaceResource))
                throw new InvalidOperationException(
                    "Cannot map from a non-space scoped resource to a space scoped resource");

            if (!spaceIds.Contains(spaceResource.SpaceId?.Value))
                throw new MismatchSpaceIdMappingException();

            modelSpace.SpaceId = spaceResource.SpaceId?.Value;
        }
    }
}
