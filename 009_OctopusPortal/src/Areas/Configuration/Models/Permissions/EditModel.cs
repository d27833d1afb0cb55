/*
 * Defines the permission form: the post model holds the chosen group, action, type, project and
 * environment, and the view model adds the dropdown lists the view offers.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class EditPermissionPostModel
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public PermissionAction Action { get; set; }
        public string PermissionType { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public bool IsDisabled { get; set; }
    }

    public class EditPermissionViewModel : EditPermissionPostModel
    {
        public IList<SelectListItem> Groups { get; set; }
        public IList<SelectListItem> Projects { get; set; }
        public IList<SelectListItem> Environments { get; set; }
        public IList<SelectListItem> PermissionTypes { get; set; }
        public string PermissionTypeDescription { get; set; }
        /// <summary>
        /// Unlike the feed and group models, IsExisting here is a settable flag rather than being
        /// derived from Id.
        /// </summary>
        public bool IsExisting { get; set; }
    }
}
