using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CalvaDor.Orchestration.TaskQueue
{
    /// <summary>
    /// The execution state of a deployment and the concurrency tag it holds. The task queue reads
    /// the tags of executions still pending so that it does not pop a task with the same tag.
    /// </summary>
    public class DeploymentsExecutionsState
    {
        public string Id { get; set; } = null!;
        public DeploymentExecutionState State { get; set; }
        public string? ConcurrencyTag { get; set; }
    }

    public enum DeploymentExecutionState
    {
        ExecutionPending,
        TentacleExecutionPending
    }

    public class DeploymentsExecutionsStateEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentsExecutionsState>
    {
        public void Configure(EntityTypeBuilder<DeploymentsExecutionsState> builder)
        {
            builder.ToTable(nameof(DeploymentsExecutionsState));
            builder.HasKey(x => x.Id);
            // The same length as the server task's concurrency tag it is compared with.
            builder.Property(x => x.ConcurrencyTag).HasMaxLength(100);
        }
    }
}
