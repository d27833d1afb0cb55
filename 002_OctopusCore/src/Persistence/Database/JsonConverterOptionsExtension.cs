/*
 * An Entity Framework options extension that carries the entity type configuration factory inside
 * context options, where it can be found again later. It adds no services and performs no
 * validation. Its info object defines how these options take part in choosing the internal service
 * provider.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database
{
    public class JsonConverterOptionsExtension : IDbContextOptionsExtension
    {
        /// <summary>
        /// Created on the first read of Info and reused afterwards.
        /// </summary>
        DbContextOptionsExtensionInfo info;
        public JsonConverterOptionsExtension(EntityTypeConfigurationFactory factory)
        {
            Factory = factory;
        }

        public EntityTypeConfigurationFactory Factory { get; }

        public void ApplyServices(IServiceCollection services)
        {
        }

        public void Validate(IDbContextOptions options)
        {
        }

        public DbContextOptionsExtensionInfo Info => info ?? (info = new JsonConverterOptionsExtensionInfo(this));

        private sealed class JsonConverterOptionsExtensionInfo : DbContextOptionsExtensionInfo
        {
            public JsonConverterOptionsExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "JsonConverterOptionsExtension";

            /// <summary>
            /// A constant hash, together with an equality that compares only log fragments, lets
            /// options that differ only in their factory instance share one internal service
            /// provider.
            /// </summary>
            public override int GetServiceProviderHashCode() => 0;

            /// <summary>
            /// Any extension info with the same log fragment text counts as a match.
            /// </summary>
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
                => string.Equals(LogFragment, other.LogFragment);

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }
}
