/*
 * Holds the common data of a package reference kept by retention: package id and version, whether
 * the id came from a template, and the owning project's name and id. It also holds an optional
 * feed. Every value is set once in the constructor and exposed read-only. ReleasePackageReference
 * builds on this with release details and its own equality.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Retention
{
    public abstract class RetainPackageReference
    {
        /// <summary>
        /// Stores the arguments exactly as given, with no validation, so null or empty values pass
        /// through.
        /// </summary>
        [SuppressMessage(
            "ReSharper", 
            "VirtualMemberCallInConstructor",
            Justification = "the virtual functions used here are simple ones that don't rely on initialization")]
        public RetainPackageReference(
            string packageId,
            IVersion packageVersion,
            bool dynamicReference,
            string projectName,
            ProjectId projectId,
            FeedIdOrName? feedIdOrName = null)
        {
            PackageId = packageId;
            PackageVersion = packageVersion;
            DynamicReference = dynamicReference;
            ProjectName = projectName;
            FeedIdOrName = feedIdOrName;
            ProjectId = projectId;
        }

        public string PackageId { get; }
        public IVersion PackageVersion { get; }
        public bool DynamicReference { get; }
        public string ProjectName { get; }
        /// <summary>
        /// Null when the creator supplied no feed, since the constructor defaults it.
        /// </summary>
        public FeedIdOrName? FeedIdOrName { get; }
        public ProjectId ProjectId { get; }
    }
}
