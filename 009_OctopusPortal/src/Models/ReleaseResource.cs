/*
 * Builds the API form of a release on top of ReleaseSummary, adding assembly details, release
 * notes, the package versions of its steps and links to the project, its deployments and its web
 * page. SelectedPackages is not filled here.
 */
using System;
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public class ReleaseResource : ReleaseSummary, IResource
    {
        public DateTimeOffset Assembled { get; set; }

        public string AssembledBy { get; set; }

        public string ReleaseNotes { get; set; }

        public PackageVersionModel[] PackageVersions { get; set; }

        public SelectedPackage[] SelectedPackages { get; set; }

        public LinkCollection Links { get; set; }

        public static ReleaseResource CreateFrom(Project project, Release release)
        {
            var resource = new ReleaseResource();
            resource.Id = release.Id;
            resource.ReleaseNotes = release.ReleaseNotes;
            resource.Version = release.Version;
            resource.AssembledBy = release.AssembledBy;
            resource.Assembled = release.Assembled;

            // Only steps implementing IPackageStep contribute, one entry each in step order, so a
            // release with no package steps gets an empty array, not null.
            resource.PackageVersions = release.Steps
                .OfType<IPackageStep>()
                .Select(item => new PackageVersionModel() { Id = item.NuGetPackageId, Version = item.NuGetPackageVersion })
                .ToArray();

            resource.Links = new LinkCollection(Shared.Web.Routes.Api.Releases.Get(release.ProjectId, release.Id));
            resource.Links.Add("Project", Shared.Web.Routes.Api.Projects.Get(release.ProjectId));
            resource.Links.Add("Deployments", Shared.Web.Routes.Api.Deployments.Index(release.ProjectId, release.Id));
            // The web link uses the project slug, so project must be the release's own project.
            resource.Links.Add("Web", Shared.Web.Routes.Web.Releases.Show(project.Slug, release.Version));

            return resource;
        }
    }
}
