/*
 * Converts a package deployment step to and from its API form. CreateFrom fills the shared step
 * fields through FillFrom, then adds the package id, feed id, a fixed type tag and three
 * feed-based links. ApplyChanges writes edited data back onto an existing step.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using Octopus.Core.Model;


namespace Octopus.Portal.Areas.Api.Models
{
    public class PackageStepResource : StepResource
    {
        [Required(ErrorMessage = "Please enter a package name")]
        public string NuGetPackageId { get; set; }
        public string FeedId { get; set; }

        public static PackageStepResource CreateFrom(Project project, PackageStep step, UrlHelper url)
        {
            var resource = new PackageStepResource();
            resource.FillFrom(project, step, url);

            resource.NuGetPackageId = step.NuGetPackageId;
            resource.FeedId = step.FeedId;
            resource.Type = "PackageStep";

            // All three links use FeedId. The last one also passes the package id as search, which
            // narrows the package list to versions of this package.
            resource.Links.Add("Feed", url.Action("Get", "Feeds", new {id = resource.FeedId}));
            resource.Links.Add("Packages", url.Action("Index", "Packages", new { Target = "Api", id = resource.FeedId }));
            resource.Links.Add("AvailablePackageVersions", url.Action("Index", "Packages", new { Target = "Api", id = resource.FeedId, search = resource.NuGetPackageId }));
            
            return resource;
        }

        public PackageStep ApplyChanges(PackageStep step)
        {
            // Only the package id is copied back, and the same step instance is returned.
            step.NuGetPackageId = NuGetPackageId;
            return step;
        }
    }
}
