/*
 * Maps ActiveGrpcStreamConnection for Entity Framework Core, keying rows on Id and indexing
 * LastSeen so queries by last-seen time can use the index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Grpc
{
    public class ActiveGrpcStreamConnectionEntityTypeConfiguration : IEntityTypeConfiguration<ActiveGrpcStreamConnection>
    {
        public void Configure(EntityTypeBuilder<ActiveGrpcStreamConnection> builder)
        {
            builder.HasKey(sc => sc.Id);
            builder.HasIndex(sc => sc.LastSeen);
        }
    }
}
