/*
 * Adds the reference-collection query support to an EF Core context. ApplyServices registers a
 * method-call translator plugin and a type-mapping source plugin through the relational services
 * builder. ExtensionInfo gives a constant hash and counts any other ExtensionInfo as equal, so
 * every context that uses this extension can share one internal service provider.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Octopus.Core.Persistence.Database.Extensions.ReferenceCollections
{
    public class ReferenceCollectionExtension : IDbContextOptionsExtension
    {
        public ReferenceCollectionExtension()
        {
            Info = new ExtensionInfo(this);
        }

        public void ApplyServices(IServiceCollection services)
        {
            new EntityFrameworkRelationalServicesBuilder(services).
                TryAdd<Microsoft.EntityFrameworkCore.Query.IMethodCallTranslatorPlugin, ReferenceCollectionMethodCallTranslatorPlugin>().
                TryAdd<Microsoft.EntityFrameworkCore.Storage.ITypeMappingSourcePlugin, ReferenceCollectionTypeMappingSourcePlugin>();
        }

        /// <summary>
        /// Nothing to validate, because the extension carries no options.
        /// </summary>
        public void Validate(IDbContextOptions options)
        {
        }

        public DbContextOptionsExtensionInfo Info { get; }

        private class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override int GetServiceProviderHashCode()
            {
                // Constant, because no setting on the extension changes the services it registers.
                return 0;
            }

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            {
                return other is ExtensionInfo;
            }

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }

            /// <summary>
            /// Not a database provider, so it sits alongside whichever provider the context
            /// configures.
            /// </summary>
            public override bool IsDatabaseProvider => false;

            public override string LogFragment => nameof(ReferenceCollectionExtension);
        }
    }
}
