/*
 * Plugs the tiny-type translators and type-mapping plugin into Entity Framework Core's relational
 * services when added to a context's options. ApplyServices registers them, and the nested info
 * class makes all instances of this extension look identical, so they share one internal service
 * provider.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Octopus.Core.Persistence.Database.Extensions.TinyTypes
{
    public class TinyTypeExtension : IDbContextOptionsExtension
    {
        public TinyTypeExtension()
        {
            Info = new ExtensionInfo(this);
        }

        public void ApplyServices(IServiceCollection services)
        {
            // A single TinyTypeTypeMappingSourcePlugin type is registered under both the general
            // and the relational type mapping plugin interfaces.
            new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<Microsoft.EntityFrameworkCore.Query.IMethodCallTranslatorPlugin, TinyTypeMethodCallTranslatorPlugin>()
                .TryAdd<Microsoft.EntityFrameworkCore.Query.IMemberTranslatorPlugin, TinyTypeMemberTranslatorPlugin>()
                .TryAdd<Microsoft.EntityFrameworkCore.Storage.ITypeMappingSourcePlugin, TinyTypeTypeMappingSourcePlugin>()
                .TryAdd<Microsoft.EntityFrameworkCore.Storage.IRelationalTypeMappingSourcePlugin, TinyTypeTypeMappingSourcePlugin>();
        }

        public void Validate(IDbContextOptions options)
        {
        }

        public DbContextOptionsExtensionInfo Info { get; }

        private class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override int GetServiceProviderHashCode()
            {
                // The constant hash pairs with ShouldUseSameServiceProvider below: every instance
                // hashes alike and compares equal, so adding this extension never forces a
                // separate service provider.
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
            /// Not a provider, so it sits beside the context's database provider instead of
            /// replacing it.
            /// </summary>
            public override bool IsDatabaseProvider => false;

            public override string LogFragment => nameof(TinyTypeExtension);
        }
    }
}
