/*
 * Extends the posted fields with option lists, which TestPermissionViewModelBuilder fills. It also
 * adds a description of the permission type and the test result.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class TestPermissionViewModel : TestPermissionPostModel
    {
        public IList<SelectListItem> Users { get; set; }
        public IList<SelectListItem> Projects { get; set; }
        public IList<SelectListItem> Environments { get; set; }
        public IList<SelectListItem> PermissionTypes { get; set; }
        public string PermissionTypeDescription { get; set; }
        /// <summary>
        /// Null until a result has been assigned.
        /// </summary>
        public TestPermissionResult Result { get; set; }
    }
}
