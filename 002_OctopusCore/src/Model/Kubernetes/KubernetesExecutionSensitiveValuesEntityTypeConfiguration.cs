/*
 * Maps both sensitive-value subclasses into one table keyed by Id. An ExecutionType string column
 * holding Deployment or RunbookRun tells Entity Framework which subclass to build for each row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Kubernetes;

public class KubernetesExecutionSensitiveValuesEntityTypeConfiguration : IEntityTypeConfiguration<KubernetesExecutionSensitiveValues>
{
    public void Configure(EntityTypeBuilder<KubernetesExecutionSensitiveValues> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.SensitiveValues);
        builder.HasDiscriminator<string>("ExecutionType")
            .HasValue<KubernetesDeploymentSensitiveValues>("Deployment")
            .HasValue<KubernetesRunbookRunSensitiveValues>("RunbookRun");
    }
}
