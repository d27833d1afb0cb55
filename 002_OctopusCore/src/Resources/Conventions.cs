/*
 * Holds four permission validators, one each for view, edit, create and delete, set once through
 * the constructor, and can list the concrete permissions they carry.
 */
using System.Collections.Generic;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Resources
{
    public class Conventions
    {
        public Conventions(PermissionValidator viewConvention, PermissionValidator editConvention, PermissionValidator createConvention, PermissionValidator deleteConvention)
        {
            ViewConvention = viewConvention;
            EditConvention = editConvention;
            CreateConvention = createConvention;
            DeleteConvention = deleteConvention;
        }

        public PermissionValidator ViewConvention { get; }
        public PermissionValidator EditConvention { get; }
        public PermissionValidator CreateConvention { get; }
        public PermissionValidator DeleteConvention { get; }

        /// <summary>
        /// Yields in view, edit, create, delete order only the validators whose Permission has a
        /// value. For example, if only view and delete carry one, the sequence has two items.
        /// Repeated permissions are not merged.
        /// </summary>
        public IEnumerable<Permission> AllConcretePermissions()
        {
            if (ViewConvention.Permission != null)
                yield return ViewConvention.Permission.Value;
            if (EditConvention.Permission != null)
                yield return EditConvention.Permission.Value;
            if (CreateConvention.Permission != null)
                yield return CreateConvention.Permission.Value;
            if (DeleteConvention.Permission != null)
                yield return DeleteConvention.Permission.Value;
        }
    }
}
