/*
 * API resource for a project group. CreateFrom copies a core ProjectGroup and adds links.
 * ApplyChanges writes editable fields back onto a core group.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public class ProjectGroupResource : IResource
    {
        public string Id { get; set; }

        [Required]
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public LinkCollection Links { get; set; }

        public DocumentReferenceCollection Environments { get; set; }

        public string RetentionPolicyId { get; set; }

        /// <summary>
        /// The self link comes from the Get route for the group id. A second link, "Projects",
        /// points at the group's projects.
        /// </summary>
        public static ProjectGroupResource CreateFrom(ProjectGroup group)
        {
            var resource = new ProjectGroupResource()
                           {
                               Id = group.Id,
                               Name = group.Name,
                               IsDefault = group.IsDefault,
                               Environments = group.Environments,
                               RetentionPolicyId = group.RetentionPolicyId,
                               Links = new LinkCollection(Shared.Web.Routes.Api.ProjectGroups.Get(group.Id))
                           };

            // The fixed arguments 0 and 30 are always passed to the Projects route.
            resource.Links.Add("Projects", Shared.Web.Routes.Api.ProjectGroups.Projects(group.Id, 0, 30));

            return resource;
        }

        public void ApplyChanges(ProjectGroup projectGroup)
        {
            // The default group keeps its name, and any Name sent for it is ignored.
            if (!projectGroup.IsDefault)
            {
                projectGroup.Name = Name;
            }

            // These apply to every group, including the default one.
            projectGroup.RetentionPolicyId = RetentionPolicyId;
            // ReplaceAll is called with the resource's Environments, not a merge, so the group's
            // environment list follows what the resource holds.
            projectGroup.Environments.ReplaceAll(Environments);
        }
    }
}
