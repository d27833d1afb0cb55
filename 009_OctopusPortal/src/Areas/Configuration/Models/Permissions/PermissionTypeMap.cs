/*
 * Translates between concrete Permission subclasses and the plain type names and descriptions the
 * configuration pages use. The static constructor finds the subclasses once by reflection, and the
 * listing methods read each type's metadata through Permission.GetPermissionInfo. CreatePermission
 * turns a posted name back into a new instance. GetTypeName goes the other way by returning the
 * runtime type's simple name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public static class PermissionTypeMap
    {
        /// <summary>
        /// Concrete Permission subclasses from Permission's assembly whose full name starts with
        /// Permission's namespace plus a dot, so types in sub-namespaces also match; filled once
        /// and shared by both listing methods.
        /// </summary>
        static readonly Type[] PermissionTypes;
        
        static PermissionTypeMap()
        {
            PermissionTypes = typeof (Permission).Assembly.GetTypes()
                .Where(t => t.FullName != null && t.FullName.StartsWith(typeof (Permission).Namespace + "."))
                .Where(t => !t.IsAbstract)
                .Where(t => typeof (Permission).IsAssignableFrom(t)).ToArray();
        }
        
        public static Permission CreatePermission(string type)
        {
            // Resolves only names directly under Permission's namespace; throwOnError makes an
            // unknown name throw instead of yielding null, and CreateInstance then needs a public
            // parameterless constructor.
            var t = typeof(Permission).Assembly.GetType(typeof(Permission).Namespace + "." + type, true);
            return (Permission)Activator.CreateInstance(t);
        }

        public static string GetTypeName(Permission permission)
        {
            return permission.GetType().Name;
        }

        public static IEnumerable<SelectListItem> GetPermissionNames()
        {
            // Sorted by display noun; Value is the simple type name, so a selected option can be
            // passed straight to CreatePermission.
            return PermissionTypes.Select(t => new {t, name = Permission.GetPermissionInfo(t).Noun}).OrderBy(a => a.name).Select(a => new SelectListItem {Value = a.t.Name, Text = a.name});
        }

        public static IDictionary<string, PermissionInformation> GetPermissionInformation()
        {
            var results = PermissionTypes
                .Select(t => new {t, attribute = Permission.GetPermissionInfo(t)})
                .Select(a => new {ako = a, noun = a.attribute.Noun})
                .Select(a => new
                {
                    a.noun,
                    info = new PermissionInformation
                    {
                        Description = a.ako.attribute.Description,
                        Verb = a.ako.attribute.Verb,
                        UseWhen = a.ako.attribute.UseWhen,
                        HasEnvironment = typeof(IRegardingEnvironment).IsAssignableFrom(a.ako.t),
                        HasProject = typeof(IRegardingProject).IsAssignableFrom(a.ako.t)
                    }
                });
            // ToDictionary throws if two permission types report the same noun.
            return results.ToDictionary(kvp => kvp.noun, kvp => kvp.info);
        }
    }
}
