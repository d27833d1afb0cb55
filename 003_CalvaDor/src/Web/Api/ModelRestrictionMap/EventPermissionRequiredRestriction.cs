/*
 * Decides which audit events a principal may see: a document-type check on EventView, an SQL WHERE
 * fragment built from the principal's EventView grants, and an in-memory per-event check.
 * CanViewFilters hands out the nested filter, whose SQL side calls CustomizeEvents.
 * CustomizeEvents asks CreateRestrictionWithOperation for one condition per entity type and grant,
 * and GetScopeTypeFromEntityType maps each entity type to its permission scope. The in-memory side
 * rebuilds the event's project, environment and tenant ids and passes when any combination is
 * authorized. GetPermissions and Type report EventView and Event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class EventPermissionRequiredRestriction : Restriction<Event>, IDocumentPermissions
    {
        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.EventView);
        }

        public override Octopus.CoreUtilities.Maybe<IRestrictionFilter<Event>> CanViewFilters
        {
            get { return new EventPermissionRequiredCanViewFilters().AsSome<IRestrictionFilter<Event>>(); }
        }

        class EventPermissionRequiredCanViewFilters : IRestrictionFilter<Event>
        {
            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                return CustomizeEvents(principal.GetRestrictions(Permission.EventView).ToArray());
            }

            public RestrictionResult ShouldInclude(Event model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Ids are taken from RelatedDocumentIds by prefix and merged with the event's own
                // ProjectId. Null or blank values are dropped and duplicates are removed, so an id
                // present in both places is checked once.
                var projects = model.RelatedDocumentIds.Where(id => id.StartsWith("Projects-")).ToList();
                projects.Add(model.ProjectId);
                var projectIds = projects.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();

                var environments = model.RelatedDocumentIds.Where(id => id.StartsWith("Environments-")).ToList();
                environments.Add(model.EnvironmentId);
                environments = environments.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();

                var tenants = model.RelatedDocumentIds.Where(id => id.StartsWith("Tenants-")).ToList();
                tenants.Add(model.TenantId);
                tenants = tenants.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();

                // An empty list becomes a single wildcard value, so the nested loops still run
                // once for that dimension. Example: ProjectId "Projects-1", RelatedDocumentIds
                // ["Environments-2"], no tenant gives one check of (Projects-1, Environments-2,
                // tenants-*). The first authorized combination allows the event.
                foreach (var projectId in projectIds.DefaultIfEmpty("projects-*"))
                foreach (var environmentId in environments.DefaultIfEmpty("environments-*"))
                foreach (var tenantId in tenants.DefaultIfEmpty("tenants-*"))
                {
                    if (principal.IsAuthorizedFor(Permission.EventView, projectId, environmentId, tenantId))
                        return RestrictionResult.Allow();
                }

                return RestrictionResult.Veto(Permission.EventView, "You don't have the required permission to view this event");
            }
        }

        /// <summary>
        /// Returns null as soon as any grant constrains none of the project, environment or tenant
        /// scopes, so that grant yields no SQL condition. Otherwise each grant's non-empty
        /// conditions are nested in a PushAnd group inside the outer PushOr group.
        /// </summary>
        public static string CustomizeEvents(IEnumerable<RestrictedGrant> grants)
        {
            var whereCondition = new ConditionBuilder();
            whereCondition.PushOr();

            foreach (var grant in grants)
            {
                var constrainedScopes = grant.ScopesThatAreConstrained.Intersect(new[]
                {
                    PermissionScopeType.Project,
                    PermissionScopeType.Environment,
                    PermissionScopeType.Tenant
                });
                if (!constrainedScopes.Any()) return null;

                // If the role is scoped then we can create a filter
                var relatedDocumentConditions = new List<string>
                {
                    CreateRestrictionWithOperation(EntityType.Environment, grant),
                    CreateRestrictionWithOperation(EntityType.Project, grant),
                    CreateRestrictionWithOperation(EntityType.Tenant, grant)
                };

                whereCondition.PushAnd();

                // Empty strings from CreateRestrictionWithOperation are skipped here, so a grant
                // adds only the conditions it actually produces.
                foreach (var condition in relatedDocumentConditions.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    whereCondition.Condition(condition);
                }

                whereCondition.Pop();
            }

            whereCondition.Pop();
            return whereCondition.ToString();
        }

        /// <summary>
        /// Builds the SQL condition for one entity type. The first delegate passed to For yields an
        /// empty string, which CustomizeEvents drops. An empty id list gives only "[ProjectId] IS
        /// NULL" (or its Environment or Tenant form). Otherwise each id becomes a pipe-delimited
        /// LIKE on RelatedDocumentIds, ORed with that IS NULL check.
        /// </summary>
        private static string CreateRestrictionWithOperation(EntityType type, RestrictedGrant grant)
        {

            var scope = GetScopeTypeFromEntityType(type);

            return grant.For(
                scope,
                () => string.Empty,
                restrictedIds =>
                {
                    if (restrictedIds.None())
                        return $"[{type}Id] IS NULL";

                    var whereCondition = new ConditionBuilder();
                    whereCondition.PushOr();
                    foreach (var restrictedEntityId in restrictedIds)
                    {
                        // Single quotes are doubled so the id cannot end the SQL string literal
                        // early. The pipes around the id stop "Projects-1" from matching
                        // "Projects-10".
                        whereCondition.Condition("[RelatedDocumentIds] LIKE '%|", restrictedEntityId?.Replace("'", "''"), "|%'");
                    }

                    whereCondition.Condition($"[{type}Id] IS NULL");
                    whereCondition.Pop();

                    return whereCondition.ToString();
                });
        }

        private static PermissionScopeType GetScopeTypeFromEntityType(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Tenant:
                    return PermissionScopeType.Tenant;
                case EntityType.Environment:
                    return PermissionScopeType.Environment;
                case EntityType.Project:
                    return PermissionScopeType.Project;
                default:
                    throw new ArgumentOutOfRangeException(nameof(entityType), entityType, null);
            }
        }

        /// <summary>
        /// Member names are interpolated into column names such as [TenantId], so renaming a member
        /// changes the generated SQL.
        /// </summary>
        private enum EntityType
        {
            Tenant,
            Environment,
            Project,
        }
        public Permission[] GetPermissions()
        {
            return new[] {Permission.EventView};
        }

        public Type Type => typeof(Event);
    }
}
