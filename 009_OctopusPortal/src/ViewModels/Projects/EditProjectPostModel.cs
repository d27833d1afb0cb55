/*
 * Form fields posted when creating or editing a project, with length limits and trimming declared
 * on the text fields.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Portal.Application;

namespace Octopus.Portal.ViewModels.Projects
{
    public class EditProjectPostModel
    {
        public string Id { get; set; }

        /// <summary>
        /// Required and at most 100 characters; the Trim attribute is applied alongside the length
        /// check.
        /// </summary>
        [Required, StringLength(100), Trim]
        public string Name { get; set; }
        [StringLength(20000), Trim]
        public string Description { get; set; }
        public bool IsDisabled { get; set; }
        public string ProjectGroupId { get; set; }

        public string CloneFromProjectId { get; set; }

        /// <summary>
        /// True when an Id was posted, which separates edits of an existing project from new ones.
        /// </summary>
        public bool IsExisting
        {
            get { return !string.IsNullOrWhiteSpace(Id); }
        }
    }
}
