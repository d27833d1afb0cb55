/*
 * Holds a list of PermissionModel entries, given to the constructor and replaceable later through
 * the public setter.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class IndexModel
    {
        public IndexModel(IList<PermissionModel> permissions)
        {
            Permissions = permissions;
        }

        public IList<PermissionModel> Permissions { get; set; }
    }
}
