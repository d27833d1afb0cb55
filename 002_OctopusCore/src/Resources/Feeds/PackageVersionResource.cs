/*
 * Describes one version of a package in a feed. It is identified by its package and feed ids and
 * keeps the version as a string.
 */
using System;
using NuGet.Versioning;
using CalvaDor.MessageContracts;
using Octopus.Versioning;

namespace Octopus.Core.Resources.Feeds
{
    public class PackageVersionResource : IResource
    {
        public string Id { get; set; }
        public string PackageId { get; set; }
        public string FeedId { get; set; }
        public LinkCollection Links { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Published date and size are nullable, so either may be missing for a given version.
        /// </summary>
        public DateTimeOffset? Published { get; set; }
        public long? SizeBytes { get; set; }
        public string Title { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
