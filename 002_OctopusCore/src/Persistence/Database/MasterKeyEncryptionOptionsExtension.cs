/*
 * Lets master key encryption settings travel inside context options. It stores a settable
 * IMasterKeyEncryption and otherwise adds no services, performs no validation and writes no debug
 * info. Its info object lets every instance of this extension share one internal service provider.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.Persistence.Database
{
    /// <summary>
    /// EF Core options extension for master key encryption support.
    /// </summary>
    public class MasterKeyEncryptionOptionsExtension : IDbContextOptionsExtension
    {
        DbContextOptionsExtensionInfo? info;

        /// <summary>
        /// Returns the extension already on the builder, or a new empty one. This method does not
        /// attach the new instance to the builder.
        /// </summary>
        public static MasterKeyEncryptionOptionsExtension GetOrCreate(DbContextOptionsBuilder optionsBuilder)
            => (optionsBuilder.Options.FindExtension<MasterKeyEncryptionOptionsExtension>()) ?? new();

        public void ApplyServices(IServiceCollection services)
            => _ = services;

        public void Validate(IDbContextOptions options)
        {
            _ = options;
        }

        /// <summary>
        /// Created on the first read of Info and reused afterwards.
        /// </summary>
        public DbContextOptionsExtensionInfo Info => info ??= new ExtensionInfo(this);

        public IMasterKeyEncryption? MasterKeyEncryption { get; set; }

        sealed class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            /// <summary>
            /// Narrows the base Extension property to this extension type, so callers can reach
            /// MasterKeyEncryption without casting.
            /// </summary>
            public override MasterKeyEncryptionOptionsExtension Extension => (MasterKeyEncryptionOptionsExtension)base.Extension;

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "";

            public override int GetServiceProviderHashCode() => 0;

            /// <summary>
            /// Any info of this type counts as a match, and with the constant hash above, a
            /// different encryption instance never requires a separate internal service provider.
            /// </summary>
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            {
                return other is ExtensionInfo;
            }

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
                _ = debugInfo;
            }
        }
    }
}
