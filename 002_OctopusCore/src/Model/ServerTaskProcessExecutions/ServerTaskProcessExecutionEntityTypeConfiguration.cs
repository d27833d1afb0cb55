/*
 * Maps ServerTaskProcessExecution for EF Core: Id is the key, DataVersion a concurrency row
 * version, and both ids the lookup extensions filter on are capped at 50 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.ServerTaskProcessExecutions
{
    public class ServerTaskProcessExecutionEntityTypeConfiguration : IEntityTypeConfiguration<ServerTaskProcessExecution>
    {
        public void Configure(EntityTypeBuilder<ServerTaskProcessExecution> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.DataVersion).IsRowVersion();
            builder.Property(x => x.ServerTaskId).HasMaxLength(50);
            builder.Property(x => x.ProcessExecutionId).HasMaxLength(50);
        }
    }
}
