/*
 * Configures how EF stores an ArgoCDGateway. Id is the key and DataVersion is a row-version
 * concurrency token. InstallDetails is stored as owned data, and GrpcClientId links the gateway
 * one-to-one with a GrpcClient. Environments and Tenants are owned collections keyed by the
 * gateway id plus the environment or tenant id, so each one can appear at most once per gateway.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Grpc;

namespace Octopus.Core.Model.Kubernetes.ArgoCD;

public class ArgoCDGatewayEntityTypeConfiguration : IEntityTypeConfiguration<ArgoCDGateway>
{
    /// <summary>
    /// Both owned collections use this one column name as their foreign key back to the gateway and
    /// as the first part of their composite key.
    /// </summary>
    const string ArgoCDGatewayIdColumnName = "ArgoCDGatewayId";

    public void Configure(EntityTypeBuilder<ArgoCDGateway> builder)
    {
        builder.HasKey(a => a.Id);

        // A row version is set by the database on each write. If the row changed after it was
        // loaded, EF raises a concurrency exception instead of overwriting.
        builder.Property(a => a.DataVersion)
               .IsRowVersion();

        builder.OwnsOne(a => a.InstallDetails);

        builder.HasOne<GrpcClient>()
               .WithOne()
               .HasForeignKey<ArgoCDGateway>(km => km.GrpcClientId);

        builder.OwnsMany(g => g.Environments, environmentBuilder =>
        {
            environmentBuilder.WithOwner()
                              .HasForeignKey(ArgoCDGatewayIdColumnName);
            // The composite key stops the same environment from being listed twice for one
            // gateway.
            environmentBuilder.HasKey(ArgoCDGatewayIdColumnName, nameof(ArgoCDGatewayEnvironment.DeploymentEnvironmentId));
        });

        builder.OwnsMany(g => g.Tenants, tenantBuilder =>
        {
            tenantBuilder.WithOwner()
                         .HasForeignKey(ArgoCDGatewayIdColumnName);
            tenantBuilder.HasKey(ArgoCDGatewayIdColumnName, nameof(ArgoCDGatewayTenant.TenantId));
        });
    }
}
