/*
 * Registers a given clock and a replacement IDbSetSource, OctopusDbSetSource, in Entity Framework
 * Core's internal service provider when this extension is added to DbContext options. Its Info
 * marks it as not a database provider, returns a constant hash code, and treats any other info
 * with the same log fragment as able to share one internal service provider.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Octopus.Time;

namespace Octopus.Core.Persistence.Database
{
    public class BumpLastModifiedExtension : IDbContextOptionsExtension
    {
        /// <summary>
        /// Supplied by the constructor and registered as a singleton in ApplyServices, so services
        /// resolved from EF Core's provider can get it.
        /// </summary>
        readonly IClock clock = null!;
        DbContextOptionsExtensionInfo? info;

        public BumpLastModifiedExtension(IClock clock)
        {
            this.clock = clock;
        }

        public void ApplyServices(IServiceCollection services)
        {
            services.AddSingleton(clock);
            // Replace swaps out the existing IDbSetSource registration instead of adding a second
            // one beside it.
            services.Replace(ServiceDescriptor.Singleton<IDbSetSource, OctopusDbSetSource>());
        }

        public void Validate(IDbContextOptions options)
        {
        }

        /// <summary>
        /// Built on first access and cached in the field.
        /// </summary>
        public DbContextOptionsExtensionInfo Info => info ??= new BumpLastModifiedExtensionInfo(this);

        sealed class BumpLastModifiedExtensionInfo : DbContextOptionsExtensionInfo
        {
            public BumpLastModifiedExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;
            public override string LogFragment => nameof(BumpLastModifiedExtensionInfo);
            /// <summary>
            /// A constant 0 and the log-fragment comparison below make every instance look alike to
            /// EF Core when it decides whether an existing internal service provider can be reused.
            /// </summary>
            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => string.Equals(
                LogFragment,
                other.LogFragment,
                StringComparison.Ordinal);

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }
}
