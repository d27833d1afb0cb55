/*
 * Ordered list of permissions, evaluated first-match style, that answers whether a request for a
 * given permission type is authorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Model.Security
{
    public sealed class PermissionSet
    {
        public static string GlobalId = "permissions/global";

        readonly IList<Permission> permissions = new List<Permission>();

        public PermissionSet(params Permission[] permissions)
        {
            // A null argument array leaves the set empty.
            if (permissions == null) return;
            foreach (var permission in permissions)
            {
                this.permissions.Add(permission);
            }
        }

        public string Id { get; set; }

        public IList<Permission> Permissions
        {
            get { return permissions; }
        }

        public AuthorizationResult IsAuthorized(Type permissionType, AuthorizationRequest request)
        {
            // Walks the permissions in order. Those not valid for the type add a null placeholder
            // so the results stay aligned with the list, and the first result with a non-null
            // Action decides the outcome. If nothing decides, the result is Allow.
            var results = new List<PermissionEvaluationResult>();
            var authorized = PermissionAction.Allow;
            // ToList snapshots the list so the loop is unaffected by changes to Permissions during
            // evaluation.
            var list = Permissions.ToList();
            foreach (var permission in list)
            {
                if (!permission.IsValidFor(permissionType))
                {
                    results.Add(null);
                    continue;
                }
                var result = permission.Evaluate(request);
                results.Add(result);
                if (result.Action == null) continue;
                authorized = result.Action.Value;
                break;
            }

            return new AuthorizationResult(authorized, results);
        }

        public AuthorizationResult IsAuthorized<TPermission>(AuthorizationRequest request) where TPermission : IPermission
        {
            return IsAuthorized(typeof(TPermission), request);
        }
    }
}
