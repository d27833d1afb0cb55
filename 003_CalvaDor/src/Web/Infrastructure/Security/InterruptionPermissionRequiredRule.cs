/*
 * Limits which interruptions a user can query, load or store. Access comes by one of two routes:
 * the rule's configured permission in the interruption's project, environment and tenant, or the
 * responsible-interruption permission together with membership of one of the interruption's
 * responsible teams. Customize turns the principal's grants into one SQL OR condition covering
 * both routes. Loaded, BeforeMap and AfterStore instead check each single interruption through
 * IsAuthorizedFor and call NotAllowed when neither route holds. Every check reads
 * OctopusPrincipal.Current rather than the context's principal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class InterruptionPermissionRequiredRule : PersistenceRule<Interruption, Core.Resources.InterruptionResource>, ILoadRule
    {
        readonly Core.Resources.Permission permission;

        public IRelationalTransaction Transaction { get; set; }

        public InterruptionPermissionRequiredRule(Core.Resources.Permission permission)
        {
            this.permission = permission;
        }

        public override string Description => $"Users must be in a responsible team and have the `{Core.Resources.Permission.InterruptionViewSubmitResponsible}` permission, or have the `{permission}` permission in the project/environment that generated the interruption.";

        public bool InvalidatesETag => false;

        /// <summary>
        /// Only Interruption queries are accepted, because the casts to and from
        /// IQueryBuilder&lt;Interruption&gt; below depend on it.
        /// </summary>
        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context = null) where TModel : class
        {
            if (typeof(TModel) != typeof(Interruption))
                throw new InvalidOperationException("This rule acts only on the Interruption model type.");

            // Verification of the responsible-interruption permission happens only when the
            // principal lacks the rule's permission for the wildcard environment, project and
            // tenant scopes, so either permission is enough to continue.
            if (!OctopusPrincipal.Current.IsAuthorizedFor(permission, "environments-*", "projects-*", "tenants-*"))
                OctopusPrincipal.Current.VerifyAuthorizedFor(Core.Resources.Permission.InterruptionViewSubmitResponsible, "environments-*", "projects-*", "tenants-*");

            // Each restriction list stays null when its permission is absent.
            // CustomizeInterruptions reads null as "this route is unavailable" and builds a branch
            // only for non-null lists.
            IList<RestrictedGrant> selfRestriction = null;
            if (OctopusPrincipal.Current.IsAuthorizedFor(Core.Resources.Permission.InterruptionViewSubmitResponsible, "environments-*", "projects-*", "tenants-*"))
                selfRestriction = OctopusPrincipal.Current.GetRestrictions(Core.Resources.Permission.InterruptionViewSubmitResponsible);

            IList<RestrictedGrant> broadRestrictions = null;
            if (OctopusPrincipal.Current.IsAuthorizedFor(permission, "environments-*", "projects-*", "tenants-*"))
                broadRestrictions = OctopusPrincipal.Current.GetRestrictions(permission);

            return (IQueryBuilder<TModel>)CustomizeInterruptions(
                (IQueryBuilder<Interruption>)query,
                OctopusPrincipal.Current.GetTeams(),
                selfRestriction,
                broadRestrictions);
        }

        /// <summary>
        /// Builds OR(broad clause, AND(self clause, OR(team matches))). For example, with both
        /// routes and teams T1 and T2, a row passes if it meets the broad clause, or if it meets
        /// the self clause and its ResponsibleTeamIds contains either T1 or T2.
        /// </summary>
        IQueryBuilder<Interruption> CustomizeInterruptions(IQueryBuilder<Interruption> query, IEnumerable<string> teamIds, IList<RestrictedGrant> selfRestrictions, IList<RestrictedGrant> broadRestrictions)
        {
            // Both lists are null only when the principal passed neither permission check in
            // Customize.
            if (broadRestrictions == null && selfRestrictions == null)
                throw new InvalidOperationException("Expected an assertion for at least some permission before attempting query customization.");

            var builder = new ConditionBuilder();
            builder.PushOr();

            var interruptionRequired = DocumentResrictionRules.Get(typeof(Interruption));

            if (broadRestrictions != null)
            {
                var restrictions = interruptionRequired.GetRestrictingClause(broadRestrictions, permission);

                // If there is a clause that does not restrict environment, project or tenant, then there's no point restricting
                if (string.IsNullOrEmpty(restrictions))
                    return query;

                // The broad clause is its own OR branch, so a row matching it is admitted whatever
                // its responsible teams are.
                builder.Condition(restrictions);
            }

            if (selfRestrictions != null)
            {
                builder.PushAnd();

                var restrictions = interruptionRequired.GetRestrictingClause(selfRestrictions, Core.Resources.Permission.InterruptionViewSubmitResponsible);

                // An empty self clause adds no condition, which leaves team membership as the only
                // filter on this branch.
                if (!string.IsNullOrEmpty(restrictions))
                    builder.Condition(restrictions);

                builder.PushOr();
                // Team ids are matched as pipe-delimited tokens within the stored column, so the
                // pattern '%|T1|%' matches T1 but not T10.
                foreach (var teamId in teamIds)
                {
                    builder.Condition("[ResponsibleTeamIds] LIKE '%|" + teamId + "|%'");
                }
                builder.Pop();

                builder.Pop();
            }

            // Closes the outer OR that was opened before both branches.
            builder.Pop();

            return query.Where(builder.ToString());
        }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel((Interruption)model);
        }

        protected override void BeforeMap(Interruption model, Core.Resources.InterruptionResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        protected override void AfterStore(Interruption model, Core.Resources.InterruptionResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        /// <summary>
        /// Shared by the load, pre-map and post-store hooks; a null model is skipped instead of
        /// checked.
        /// </summary>
        void RestrictOnModel(Interruption model)
        {
            if (Equals(model, null)) return;
            VerifyAuthorizedFor(model);
        }

        public void VerifyAuthorizedFor(Interruption interruption)
        {            
            if (!IsAuthorizedFor(interruption))
                OctopusPrincipal.Current.NotAllowed(permission, $"You don't have the '{permission}' permission in the project and environment to which the interruption applies, and either don't have permission to view/submit interruptions that you're responsible for, or don't belong to any of the teams responsible for this interruption.");
        }

        /// <summary>
        /// Applies the same two routes as the query filter, evaluated in memory for one
        /// interruption, with the broad permission tried first.
        /// </summary>
        public bool IsAuthorizedFor(Interruption interruption)
        {
            // If this is a general interruption match (say authorized to view releases), it carries the day
            if (OctopusPrincipal.Current.IsAuthorizedFor(permission, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId))
                return true;

            // Test for team membership and the other access restriction...
            if (interruption.ResponsibleTeamIds == null || !interruption.ResponsibleTeamIds.Any()) return false;

            // Team membership alone is not enough; the responsible-interruption permission must
            // also cover this interruption's own project, environment and tenant.
            if (!OctopusPrincipal.Current.IsAuthorizedFor(Core.Resources.Permission.InterruptionViewSubmitResponsible, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId))
                return false;

            var memberships = OctopusPrincipal.Current.GetTeams();
            // Team ids compare case-insensitively, so a responsible team 'Teams-1' matches a
            // membership 'teams-1'.
            return interruption.ResponsibleTeamIds.Any(t => memberships.Contains(t, StringComparer.OrdinalIgnoreCase));
        }
    }
}
