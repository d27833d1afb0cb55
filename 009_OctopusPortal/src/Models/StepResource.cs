/*
 * API forms of deployment steps. StepResource holds the fields every step shares and fills them
 * from a stored step through FillFrom. PackageStepResource adds NuGet package fields and links and
 * can write package choices back onto a stored PackageStep. The static StepResource.CreateFrom
 * picks the form by the step's runtime type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using System.Linq;

namespace Octopus.Portal.Models
{
    public abstract class StepResource : IResource
    {
        public string Id { get; set; }

        public int ExecutionOrder { get; set; }

        public string ProjectId { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public string[] DestinationRoles { get; set; }

        public LinkCollection Links { get; set; }

        /// <summary>
        /// Only PackageStep is handled; any other step type yields null, so callers must cope with
        /// a null result.
        /// </summary>
        public static StepResource CreateFrom(Project project, Step step)
        {
            var packageStep = step as PackageStep;
            if(packageStep != null)
                return PackageStepResource.CreateFrom(project, packageStep);

            return null;
        }

        /// <summary>
        /// Description and Name both take the step name, while Type and ExecutionOrder are left to
        /// the subclass or caller. The Self link is built from the ProjectId and Id set just above,
        /// so those assignments must come first.
        /// </summary>
        public void FillFrom(Project project, PackageStep step)
        {
            Id = step.Id;
            ProjectId = project.Id;
            Description = step.Name;
            Name = step.Name;
            DestinationRoles = step.DestinationRoles.ToArray();
            Links = new LinkCollection(Shared.Web.Routes.Api.Steps.Get(ProjectId, Id));
            Links.Add("Project", Shared.Web.Routes.Api.Projects.Get(ProjectId));
        }
    }

    public class PackageStepResource : StepResource
    {
        [Required(ErrorMessage="Please enter a package name")]
        public string NuGetPackageId { get; set; }

        public string NuGetPackageVersion { get; set; }

        public string FeedId { get; set; }

        public static PackageStepResource CreateFrom(Project project, PackageStep step)
        {
            var resource = new PackageStepResource();
            resource.FillFrom(project, step);
            resource.NuGetPackageId = step.NuGetPackageId;
            resource.NuGetPackageVersion = step.NuGetPackageVersion;
            resource.FeedId = step.FeedId;
            resource.Type = "PackageStep";

            // Feed and package links are built from the fields copied above, so these lines must
            // follow them; Packages and AvailablePackageVersions point at the same route with the
            // same arguments.
            resource.Links.Add("Feed", Shared.Web.Routes.Api.Feeds.Get(resource.FeedId));
            resource.Links.Add("Packages", Shared.Web.Routes.Api.Packages.Index(resource.FeedId, resource.NuGetPackageId, false, true, 20));
            resource.Links.Add("AvailablePackageVersions", Shared.Web.Routes.Api.Packages.Index(resource.FeedId, resource.NuGetPackageId, false, true, 20));

            return resource;
        }

        /// <summary>
        /// Copies only the package id and version onto the given step and returns that same
        /// instance.
        /// </summary>
        public PackageStep ApplyChanges(PackageStep step)
        {
            step.NuGetPackageId = NuGetPackageId;
            step.NuGetPackageVersion = NuGetPackageVersion;
            return step;
        }
    }
}
