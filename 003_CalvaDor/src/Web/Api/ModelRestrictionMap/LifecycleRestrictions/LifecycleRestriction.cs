/*
 * Declares access rules for lifecycles. View, edit, create and delete each need the matching
 * lifecycle permission, with no environment or tenant scope property added. An extra restriction
 * checks automatic-deployment environments on create and update.
 */
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap.LifecycleRestrictions
{
    public class LifecycleRestriction : DocumentRestrictions<Lifecycle>
    {
        public LifecycleRestriction()
        {
            AddScopedRestriction(
                Permission.LifecycleView,
                Permission.LifecycleEdit,
                Permission.LifecycleCreate,
                Permission.LifecycleDelete);

            Add<ProjectsWithAutoDeployRuleMustBeDeployableRestriction>();
        }
    }
}
