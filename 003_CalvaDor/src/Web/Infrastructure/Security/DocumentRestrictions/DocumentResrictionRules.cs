/*
 * Builds, once per process, a restriction rule for every mapped document type that has scopable
 * properties, and looks the rules up by type. The scopable properties come from two sources:
 * reflection on fixed property names (ProjectId, EnvironmentId, TenantId and their "Ids" array
 * forms) and properties marked with RestrictableAttribute. The local single-value properties also
 * feed a derived "tenants" scope that goes through the TenantProject table. Each type's three
 * accessor lists are passed to a DocumentRestrictionRule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using Nevermore.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public static class DocumentResrictionRules
    {
        /// <summary>
        /// Filled only by the static constructor and read-only afterwards. Types without any
        /// accessor are absent from it.
        /// </summary>
        private static readonly Dictionary<Type, DocumentRestrictionRule> Validators = new Dictionary<Type, DocumentRestrictionRule>();

        static DocumentResrictionRules()
        {
            // If building the rules throws here, the type initializer fails and every later use of
            // this class fails too.
            GenerateValidators();
        }

        private static void GenerateValidators()
        {
            var mappings = RelationalStoreFactory.CreateMappings();
            foreach (var map in mappings.GetAll())
            {
                var type = map.Type;
                // Inferred and attribute-marked single-value properties are combined into one
                // list. Only this combined list is used to derive the remote scopes.
                var localAccessors = InferredRestrictableProperties(type).Concat(ExplicitRestrictableProperties(type)).ToArray();
                var arrayAccessors = InferredRestrictableArrayProperties(type).ToArray();
                var remoteAccessors = RemoteRestrictableProperties(localAccessors).ToArray();
                // Types with nothing to restrict get no rule, so Get on them throws.
                if (localAccessors.Any() || arrayAccessors.Any() || remoteAccessors.Any())
                    Validators.Add(type, new DocumentRestrictionRule(map, localAccessors, arrayAccessors, remoteAccessors));
            }
        }

        public static DocumentRestrictionRule Get<T>()
        {
            return Get(typeof(T));
        }

        public static DocumentRestrictionRule Get(Type type)
        {
            // This throws rather than returning null, so a missing rule surfaces at the call site.
            if (!Validators.ContainsKey(type))
                throw new InvalidOperationException($"Expected to be able to scope permissions based on the model type: {type.Name}; no scope properties could be determined");
            return Validators[type];
        }

        private static IEnumerable<ForeignPropertyRestrictionScope> RemoteRestrictableProperties(PropertyRestrictionScope[] localProperties)
        {
            //explicitly support projects remote to tenants
            var projectProperty = localProperties.FirstOrDefault(p => p.Scope == "projects");
            // The remote tenant scope is added only when a "projects" scope exists and no local
            // "tenants" scope does. It reuses the project property as its foreign key column.
            if (projectProperty != null)
            {
                //tenants should only be resolved from tenant projects if they are not set to be resolved from an explicit tenant property
                if (localProperties.All(p => p.Scope != "tenants"))
                    yield return new ForeignPropertyRestrictionScope(
                        projectProperty.Property,
                        "tenants",
                        "Tenant",
                        (columnName, tenantIds) =>
                        {
                            // Each tenant id is wrapped in single quotes, with any embedded quote
                            // doubled. Example: ids Tenants-1 and a'b become 'Tenants-1','a''b'.
                            var inlineTenantIds = string.Join(",", tenantIds.Select(t => $"'{t?.Replace("'", "''")}'"));
                            // Example: with column ProjectId this gives [ProjectId] IN (SELECT
                            // ProjectId FROM TenantProject WHERE TenantId IN
                            // ('Tenants-1','a''b')).
                            return $"[{columnName}] IN (SELECT ProjectId FROM TenantProject WHERE TenantId IN ({inlineTenantIds}))";
                        });
            }
        }

        static IEnumerable<EnumerablePropertyRestrictionScope> InferredRestrictableArrayProperties(Type modelType)
        {
            var availableProperties = new[] { "ProjectIds", "EnvironmentIds", "TenantIds" };
            foreach (var prop in availableProperties)
            {
                var property = modelType.GetProperty(prop, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // Example: ProjectIds becomes project. The plural from Humanize.Plural is
                    // passed as the scope and the singular as the description.
                    var name = prop.Replace("Ids", "").ToLowerInvariant();
                    var displayName = Humanize.Plural(name, 2);
                    yield return new EnumerablePropertyRestrictionScope(property, displayName, name);
                }
            }
        }

        static IEnumerable<PropertyRestrictionScope> InferredRestrictableProperties(Type modelType)
        {
            var availableProperties = new[] { "ProjectId", "EnvironmentId", "TenantId" };
            foreach (var prop in availableProperties)
            {
                var property = modelType.GetProperty(prop, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // Example: TenantId becomes tenant. The plural form is the scope that
                    // RemoteRestrictableProperties compares against "projects" and "tenants".
                    var name = prop.Replace("Id", "").ToLowerInvariant();
                    var displayName = Humanize.Plural(name, 2);
                    yield return new PropertyRestrictionScope(property, displayName, name);
                }
            }
        }

        static IEnumerable<PropertyRestrictionScope> ExplicitRestrictableProperties(Type modelType)
        {
            var properties = modelType.GetProperties();
            foreach (var property in properties)
            {
                // SingleOrDefault throws if a property carries more than one
                // RestrictableAttribute, including inherited ones.
                var restictable = property.GetCustomAttributes(typeof (RestrictableAttribute), true).Cast<RestrictableAttribute>().SingleOrDefault();
                if (restictable != null)
                {
                    // The attribute's Scope is used as written. The description drops its last
                    // character, so "teams" gives "team"; an empty Scope would make Substring
                    // throw.
                    var name = restictable.Scope.Substring(0, restictable.Scope.Length - 1);
                    yield return new PropertyRestrictionScope(property, restictable.Scope, name);
                }
            }
        }
    }
}
