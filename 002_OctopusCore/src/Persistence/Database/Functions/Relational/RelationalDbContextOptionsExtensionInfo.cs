/*
 * Metadata EF Core reads for RelationalDbContextExtension, including whether contexts can share an
 * internal service provider.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    sealed class RelationalDbContextOptionsExtensionInfo : DbContextOptionsExtensionInfo
    {
        public RelationalDbContextOptionsExtensionInfo(RelationalDbContextExtension extension) : base(extension)
        {
        }

        /// <summary>
        /// A constant hash plus the type-only check below means any two option sets carrying this
        /// extension count as equal for service-provider caching.
        /// </summary>
        public override int GetServiceProviderHashCode() => 0;

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) =>
            other is RelationalDbContextOptionsExtensionInfo;

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) { }

        public override bool IsDatabaseProvider => false;

        public override string LogFragment => $"{nameof(RelationalDbContextExtension)}";
    }
}
