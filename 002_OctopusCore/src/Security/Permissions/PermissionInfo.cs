/*
 * Maps each Permission value to a readable description, with an optional system or space suffix.
 * The table is built once by reflection over the public static fields of Permission. Each entry
 * uses the field's DescriptionAttribute text or, when there is none, the field name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Permissions
{
    public static class PermissionInfo {
        /// <summary>
        /// ToDictionary throws if two fields carry the same value, which would fail the type's
        /// static initialisation.
        /// </summary>
        private static readonly Dictionary<Permission, string> PermissionDescriptions = typeof(Permission)
            .GetFields(BindingFlags.Static | BindingFlags.Public)
            .ToDictionary(
                t =>
                {
                    var value = (Permission?) t.GetValue(null);
                    if (value == null)
                        throw new Exception("Permission property shouldn't return null");

                    return value.Value;
                },
                ExtractDescription);

        public static IEnumerable<Permission> GetAllPermissions()
        {
            return PermissionDescriptions.Keys;
        }

        public static string GetDescription(Permission permission)
        {
            // A value with no matching field is absent from the table, so the indexer throws
            // KeyNotFoundException.
            return PermissionDescriptions[permission];
        }

        public static string GetDescriptionWithLevel(Permission permission, bool isSystem)
        {
            return PermissionDescriptions[permission] + DistinguishPermissionLevel(permission, isSystem);
        }
        
        static string DistinguishPermissionLevel(Permission permission, bool isSystem)
        {
            // Only permissions that apply at all levels get a suffix; for example, isSystem true
            // appends " (system)" to the description.
            if (permission.AppliesAtAllLevels())
            {
                return isSystem ? " (system)" : " (space)";
            }
            
            return "";
        }

        static string ExtractDescription(FieldInfo t)
        {
            // Inherited attributes are ignored, and a field without the attribute falls back to
            // its own name.
            return t.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .Cast<DescriptionAttribute>()
                .SingleOrDefault()?.Description ?? t.Name;
        }
    }
}
