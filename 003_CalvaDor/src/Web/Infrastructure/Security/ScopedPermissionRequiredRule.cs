/*
 * Applies one permission to a single model type through the persistence pipeline. Queries are
 * narrowed to the documents the principal's grants cover, and loaded or stored models are checked
 * one at a time. The per-type `DocumentRestrictionRule` found at construction turns grants into a
 * query clause and validates each model. The query methods use the context's principal when a
 * context is given and the current principal otherwise.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class ScopedPermissionRequiredRule : IPersistenceRule
    {
        private readonly Permission permission;
        /// <summary>
        /// Found once per model type in the constructor and shared by the description, query
        /// filtering and model checks.
        /// </summary>
        private readonly DocumentRestrictionRule validator;

        public ScopedPermissionRequiredRule(Type modelType, Permission permission)
        {
            this.permission = permission;
            this.validator = DocumentResrictionRules.Get(modelType);
        }

        public string Description
        {
            get
            {
                // A null list of property names becomes an empty array, so the join below never
                // receives null.
                var propertyNamesForPermission = validator.GetPropertyNamesForPermission(permission);

                return string.Format(
                    "Access is restricted to users in teams with `{0}` permission covering relevant {1}.",
                    permission,
                    Humanize.ReadableJoin(propertyNamesForPermission ?? new string[0], "and")
                );
            }
        }

        /// <summary>
        /// Reports to the pipeline that this rule never makes cached ETags stale.
        /// </summary>
        public bool InvalidatesETag => false;
        
        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context = null) where TModel : class
        {
            IOctopusPrincipalInternal principal = context != null ? context.Principal : OctopusPrincipal.Current;
            // This first verifies that the permission is held within the wildcard project,
            // environment, tenant and project-group scopes. Only after that are the grants turned
            // into a filter.
            principal.VerifyAuthorizedFor(permission, new[] { "projects-*", "environments-*", "tenants-*", "projectgroups-*" });
            var grants = principal.GetRestrictions(permission);
            var restrictingClause = validator.GetRestrictingClause(grants, permission);

            // An empty or null clause means the grants need no restriction, so the query is
            // returned unchanged.
            if (!string.IsNullOrEmpty(restrictingClause)) 
                return query.Where(restrictingClause);

            return query;
        }

        /// <summary>
        /// This works like `Customize`, but the grants come only from the given team permissions.
        /// Its verification scope list has no project-group entry.
        /// </summary>
        public IQueryBuilder<TModel> CustomizeForTeam<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context, System.Collections.Generic.IEnumerable<ITeamPermission> teamPermissions) where TModel : class
        {
            IOctopusPrincipalInternal principal = context != null ? context.Principal : OctopusPrincipal.Current;
            principal.VerifyAuthorizedFor(permission, new[] { "projects-*", "environments-*", "tenants-*" });
            var grants = principal.GetRestrictionsForTeam(permission, teamPermissions);
            var restrictingClause = validator.GetRestrictingClause(grants, permission);

            if (!string.IsNullOrEmpty(restrictingClause))
                return query.Where(restrictingClause);

            return query;
        }

        /// <summary>
        /// `Loaded`, `BeforeMap` and `AfterStore` each check the model. The after-map and
        /// after-commit hooks do nothing.
        /// </summary>
        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }
        
        /// <summary>
        /// A null model is skipped. Any other model is checked by the type's validator against this
        /// rule's permission.
        /// </summary>
        private void RestrictOnModel(object model)
        {
            if (model == null) return;
            validator.ValidateAuthorizedForModel(permission, model);
        }
    }
}
