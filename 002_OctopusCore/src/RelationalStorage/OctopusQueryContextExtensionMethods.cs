/*
 * Shortcuts that build a SpacePartitionsDefinition and pass it to ForSpaceContext, keeping the
 * principal and strictness as they were. Most of them replace the context's partitions outright.
 * For example, ForSpace followed by ForSystemContext leaves the system partition only.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public static class OctopusQueryContextExtensionMethods
    {
        public static IOctopusQueryContext ForSpace(this IOctopusQueryContext context, SpaceId spaceId, string? explanation = null)
            => context.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId));

        public static IOctopusQueryContext ForSpace(this IOctopusQueryContext context, Space space, string? explanation = null)
            => context.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(space));

        public static IOctopusQueryContext ForSystemContext(this IOctopusQueryContext context, string? explanation = null)
            => context.ForSpaceContext(SpacePartitionsDefinition.SystemOnly());

        /// <summary>
        /// One space plus the system partition, replacing whatever the context held before.
        /// </summary>
        public static IOctopusQueryContext ForSpecificSpaceAndSystem(this IOctopusQueryContext context, SpaceId spaceId, string? explanation = null)
            => context.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem());

        public static IOctopusQueryContext ForAllSpacePartitions(this IOctopusQueryContext context, string? explanation = null)
            => context.ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

        /// <summary>
        /// Unlike the other methods, this one builds on the context's current partitions and adds
        /// the system partition to them.
        /// </summary>
        public static IOctopusQueryContext IncludeSystemContext(this IOctopusQueryContext context, string? explanation = null)
            => context.ForSpaceContext(context.SpacePartitionsDefinition.AddSystem());
    }
}
