/*
 * EF Core convention that makes every foreign key added to the model cascade on delete, while
 * still running KeyDiscoveryConvention's own foreign-key handling.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;

namespace CalvaDor.ExecutionsV2.Persistence;

public class ForeignKeysCascadeDeleteAsDefaultConvention : KeyDiscoveryConvention
{
    public ForeignKeysCascadeDeleteAsDefaultConvention(ProviderConventionSetBuilderDependencies dependencies) : base(dependencies)
    {
    }

    public override void ProcessForeignKeyAdded(IConventionForeignKeyBuilder relationshipBuilder,
        IConventionContext<IConventionForeignKeyBuilder> context)
    {
        // This is set at convention level, so an explicit OnDelete in the model configuration
        // still takes precedence.
        relationshipBuilder.OnDelete(DeleteBehavior.Cascade);
        base.ProcessForeignKeyAdded(relationshipBuilder, context);
    }
}
