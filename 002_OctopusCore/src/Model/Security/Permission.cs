/*
 * Base for permission rules. Each rule gets a random GUID Id, an action and an optional group, and
 * Evaluate applies them in a fixed order. A disabled rule, or a rule for a group the requester is
 * not in, reports DoesNotApply; otherwise the subclass's Authorize decides. Static helpers read
 * the PermissionInfoAttribute metadata from a permission type.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Model.Security
{
    public abstract class Permission : IPermission
    {
        protected Permission()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; private set; }
        public PermissionAction Action { get; set; }
        public string GroupId { get; set; }

        public bool IsDisabled { get; set; }

        protected virtual PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            return PermissionEvaluationResult.Success(Action);
        }

        public virtual bool IsValidFor(Type type)
        {
            // True when type is this permission's own type or derives from it; AllPermission
            // overrides this to accept any type.
            return GetType().IsAssignableFrom(type);
        }

        public PermissionEvaluationResult Evaluate(AuthorizationRequest request)
        {
            if (IsDisabled)
            {
                return PermissionEvaluationResult.DoesNotApply("This rule is disabled");
            }

            // A blank GroupId makes the rule apply to everyone. Otherwise the requester's groups
            // must contain it by an exact, case-sensitive match.
            if (!string.IsNullOrWhiteSpace(GroupId) && !request.Groups.Any(g => g == GroupId))
            {
                return PermissionEvaluationResult.DoesNotApply("User is not in the group: " + GroupId);
            }

            return Authorize(request);
        }

        /// <summary>
        /// Gets the <see cref="PermissionInfoAttribute"/> attached to a permission
        /// </summary>
        /// <param name="permission">The permission instance to inspect</param>
        /// <returns></returns>
        public static PermissionInfoAttribute GetPermissionInfo(Permission permission)
        {
            Guard.ArgumentNotNull(permission, "permission");
            return GetPermissionInfo(permission.GetType());
        }

        /// <summary>
        /// Gets the <see cref="PermissionInfoAttribute"/> attached to a permission type
        /// </summary>
        /// <param name="permissionType">The permission type to inspect</param>
        /// <returns></returns>
        public static PermissionInfoAttribute GetPermissionInfo(Type permissionType)
        {
            Guard.ArgumentNotNull(permissionType, "permission");

            // Inherited attributes count, so a subclass without its own attribute uses its base
            // class's. If several apply, the first is taken.
            var info = permissionType.GetCustomAttributes(typeof(PermissionInfoAttribute), true).OfType<PermissionInfoAttribute>().FirstOrDefault();
            if (info == null)
            {
                throw new ArgumentException(string.Format("The permission type {0} does not have the [Description] attribute", permissionType.Name));
            }

            return info;
        }
    }
}
