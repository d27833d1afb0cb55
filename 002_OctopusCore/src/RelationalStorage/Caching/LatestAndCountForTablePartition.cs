/*
 * Row shape read by the raw aggregate SQL in LatestAndCountsFetcher: one row per table, or per
 * space within a table. Its property names match the column aliases that SQL produces.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class LatestAndCountForTablePartition : ICanBePersisted, IMayHaveSpace
    {
        public byte[] Latest { get; set; }
        public int Count { get; set; }

        public SpaceId SpaceId { get; set; }

        public long Sum { get; set; }

        public required string Schema { get; set; }
        public required string TableName { get; set; }
    }
}
