/*
 * Maps a Project to an API resource and back. CreateFrom copies id, name and description. It
 * builds links to the project and to its releases, variables and steps, all keyed by the project
 * Id, plus a link to the project's web page.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Areas.Api.Models
{
    public class ProjectResource : IResource
    {
        public string Id { get; set; }

        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        
        public LinkCollection Links { get; set; }

        public static ProjectResource CreateFrom(Project project, UrlHelper url)
        {
            var resource = new ProjectResource
                               {
                                   Id = project.Id,
                                   Name = project.Name,
                                   Description = project.Description,
                               };
            resource.Links = new LinkCollection(url.Action("Get", "Projects", new {id = project.Id, area = "Api"}));
            resource.Links.Add("Releases", url.Action("Index", "Releases", new{project=project.Id, area="Api"}));
            resource.Links.Add("Variables", url.Action("Index", "Variables", new { project = project.Id, area = "Api" }));
            resource.Links.Add("Steps", url.Action("Index", "Steps", new { project = project.Id, area = "Api" }));
            // The area route value is null rather than "Api", so this link is not pinned to the
            // Api area.
            resource.Links.Add("Web", url.Action("Show", "Projects", new {id= project.Id, area = default(string)}));
            return resource;
        }

        public Project ApplyChanges(Project project)
        {
            project.Name = Name;
            // Only name and description are written back, and a null description becomes an empty
            // string.
            project.Description = Description ?? string.Empty;
            return project;
        }
    }
}
