/*
 * Carries a Guid on DbContext options so EF Core builds and caches a separate model for each
 * identifier. The extension registers no services and validates nothing; it only holds Identifier.
 * The nested ModelCacheKeyFactory, once registered as EF Core's IModelCacheKeyFactory, finds this
 * extension in a context's options and puts the Guid into the model cache key. As a result,
 * contexts of the same type with different identifiers get different models. Contexts without the
 * extension are keyed by type and design-time flag alone.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Octopus.Core.Persistence.Database
{
    /// <summary>
    /// The model we create EFCore for differs based on the containglambdapath which is passed when creating
    /// the OctopusQueryExecutor, so we need to differentiate the model based on the containglambdapath.
    /// </summary>
    public class CacheModelUsingContainerIdentifierOptionsExtension : IDbContextOptionsExtension
    {
        /// <summary>
        /// Created on first access of Info and reused after that.
        /// </summary>
        CacheModelByContainerProvenanceOptionsExtensionInfo? info;

        public CacheModelUsingContainerIdentifierOptionsExtension(Guid containerIdentifier)
        {
            Identifier = containerIdentifier;
        }

        /// <summary>
        /// The value that separates one cached model from another in ModelCacheKeyFactory.
        /// </summary>
        public Guid Identifier { get; }

        public void ApplyServices(IServiceCollection services)
        {
            // nothing needed here..
        }

        public void Validate(IDbContextOptions options)
        {
            // nothing needed here..
        }

        public DbContextOptionsExtensionInfo Info => info ??= new CacheModelByContainerProvenanceOptionsExtensionInfo(this);

        sealed class CacheModelByContainerProvenanceOptionsExtensionInfo : DbContextOptionsExtensionInfo
        {
            public CacheModelByContainerProvenanceOptionsExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;
            public override string LogFragment => nameof(CacheModelByContainerProvenanceOptionsExtensionInfo);
            /// <summary>
            /// The hash and equality here ignore Identifier, so contexts with different identifiers
            /// can share one internal service provider; only the model cache key tells them apart.
            /// </summary>
            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => string.Equals(
                LogFragment,
                other.LogFragment,
                StringComparison.Ordinal);

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
                // nothing needed here..
            }
        }

        public class ModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime)
            {
                // FindExtension gives null when the options were built without this extension.
                var optionsExtension =
                    context
                        .GetService<IDbContextOptions>()
                        .FindExtension<CacheModelUsingContainerIdentifierOptionsExtension>();

                if (optionsExtension is not null)
                {
                    // Tuples compare by value, so two contexts of type T with identifiers A and B
                    // give keys (T, A, false) and (T, B, false) and get two models, while two
                    // contexts with A share one.
                    return (context.GetType(), optionsExtension.Identifier, designTime);
                }

                // A two-element key never equals a three-element one, so models built without an
                // identifier stay apart from those built with one.
                return (context.GetType(), designTime);
            }
        }
    }
}
