/*
 * Builds the API view of a release. It carries the identifying fields, notes, version, who
 * assembled the release and when, the package versions taken from its package steps, and links to
 * itself, its project, its deployments and its web page. The validation attributes apply when a
 * resource is bound from a request.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Models.Feeds;
using Octopus.Core.Extensions;

namespace Octopus.Portal.Areas.Api.Models
{
    public class ReleaseResource : IResource
    {
        public string Id { get; set; }

        public string ReleaseNotes { get; set; }

        public DateTime Assembled { get; set; }
        public string AssembledBy { get; set; }

        [Required(ErrorMessage = "Please enter a version number")]
        [StringLength(40, ErrorMessage = "That number is ridiculously long, please enter a smaller number")]
        [RegularExpression(@"([0-9]+\.?){1,4}", ErrorMessage = "Please enter a valid version number, for example '1.3' or '1.19.310.9000'")]
        public string Version { get; set; }

        public PackageVersionModel[] PackageVersions { get; set; }

        public SelectedPackage[] SelectedPackages { get; set; }

        public LinkCollection Links { get; set; }

        public static ReleaseResource CreateFrom(Release release, UrlHelper url)
        {
            var resource = new ReleaseResource();
            resource.Id = release.Id;
            resource.ReleaseNotes = release.ReleaseNotes;

            resource.Version = release.Version;
            resource.AssembledBy = release.AssembledBy;
            // DateTime keeps the recorded clock time and drops the offset.
            resource.Assembled = release.Assembled.DateTime;
            // Steps that are not package steps are skipped. Each package step gives one id/version
            // pair, in step order.
            resource.PackageVersions = release.Steps.OfType<PackageStep>().Select(item => new PackageVersionModel {Id = item.NuGetPackageId, Version = item.NuGetPackageVersion}).ToArray();

            resource.Links = new LinkCollection(url.Action("Get", "Releases", new { ProjectId = release.ProjectId, id = release.Id, Target = "Api" }));
            resource.Links.Add("Project", url.Action("Get", "Projects", new { id = release.ProjectId, Target = "Api" }));
            resource.Links.Add("Deployments", url.Action("Index", "Deployments", new { ProjectId = release.ProjectId, id = release.Id, Target = "Api" }));
            // Casting null to string lets the anonymous object carry a null Target, which clears
            // the Api value for the web page link.
            resource.Links.Add("Web", url.Action("Show", "Releases", new { id = release.Id, Target = (string)null }));

            return resource;
        }
    }
}
