/*
 * Describes a package step: a fixed id and name, plus a settable NuGet package id, version and
 * feed.
 */
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models
{
    public interface IPackageStepModel
    {
        string Id { get; }
        string Name { get; }
        string NuGetPackageId { get; set; }
        string NuGetPackageVersion { get; set; }
        FeedModel Feed { get; set; }
    }
}
