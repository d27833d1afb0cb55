/*
 * Carries two archive decompression limits in whole gigabytes, one for Calvador and one for
 * deployment targets, plus an Id and links. Data-annotation attributes supply display names,
 * descriptions and a lower bound for validation.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Data.Model;
using LinkCollection = CalvaDor.MessageContracts.LinkCollection;

namespace Octopus.Core.Resources.ArchiveLimits
{
    public class ArchiveLimitConfigurationResource : IId
    {
        public string? Id { get; set; }

        /// <summary>
        /// Kept as a const because attribute arguments must be compile-time constants, and the
        /// Description attribute below reuses it.
        /// </summary>
        public const string CalvaDorDescription =
            "The maximum size (in gigabytes) an archive can decompress to on Calvador";

        [DisplayName("Calvador limit")]
        [Description(CalvaDorDescription)]
        [Range(1.0, long.MaxValue, ErrorMessage = "Calvador limit must be greater than zero.")]
        public long CalvaDorGigabytes { get; set; }

        public const string DeploymentPackageDescription =
            "The maximum size (in gigabytes) an archive can decompress to on deployment targets";

        [DisplayName("Deployment package limit")]
        [Description(DeploymentPackageDescription)]
        [Range(1.0, long.MaxValue, ErrorMessage = "Deployment package limit must be greater than zero.")]
        public long DeploymentPackageGigabytes { get; set; }

        public LinkCollection? Links { get; set; }
    }
}
