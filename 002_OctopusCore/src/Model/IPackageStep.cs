/*
 * Describes a step that deploys a NuGet package: its package id, version and feed, with a
 * read-only Id.
 */
namespace Octopus.Core.Model
{
    public interface IPackageStep
    {
        string Id { get; }
        string NuGetPackageId { get; set; }
        string NuGetPackageVersion { get; set; }
        string FeedId { get; set; }
    }
}
