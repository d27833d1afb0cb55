/*
 * Edit form model adding display-only fields and dropdown lists to the posted fields.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Octopus.Portal.ViewModels.Projects
{
    public class EditProjectViewModel : EditProjectPostModel
    {
        public string Slug { get; set; }
        public bool HasSteps { get; set; }

        /// <summary>
        /// True when a source project id to clone from was given.
        /// </summary>
        public bool IsClone
        {
            get { return !string.IsNullOrWhiteSpace(CloneFromProjectId); }
        }

        public IList<SelectListItem> ProjectGroups { get; set; }

        public IList<SelectListItem> AvailableEnvironments { get; set; }
    }
}
