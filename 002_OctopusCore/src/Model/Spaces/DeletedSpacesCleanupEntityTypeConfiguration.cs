/*
 * Maps the deleted-spaces cleanup saga for EF Core: Id is the primary key and the database
 * generates it on insert. IsCanceled is also mapped as a column.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Model.Spaces
{
    internal class DeletedSpacesCleanupEntityTypeConfiguration : IEntityTypeConfiguration<DeletedSpacesCleanupSaga>
    {
        public void Configure(EntityTypeBuilder<DeletedSpacesCleanupSaga> builder)
        {
            builder.HasKey(s => s.Id);
            builder.Property(s => s.Id).ValueGeneratedOnAdd();
            // The property is named by string rather than by lambda, so EF maps it by name
            // whatever its visibility on the saga.
            builder
                .Property("IsCanceled");
        }
    }
}
