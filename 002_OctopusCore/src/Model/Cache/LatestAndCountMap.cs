/*
 * Projection mapping for query results with a Count column and a Latest column.
 */
using System;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Cache
{
    public class LatestAndCountMap: DocumentMap<LatestAndCount>
    {
        public LatestAndCountMap()
        {
            IsProjection = true;
            Column(_ => _.Count);
            Column(_ => _.Latest);
        }
    }
}
