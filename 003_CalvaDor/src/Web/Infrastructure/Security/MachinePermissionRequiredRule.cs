/*
 * Applies one permission to machines by their environments, through two paths that both read the
 * ambient OctopusPrincipal.Current. Query path: Customize checks the permission, then
 * CustomizeMachines adds OR-ed LIKE conditions so only machines in the principal's restricted
 * environments come back. Model path: Loaded, BeforeMap and AfterStore pass the machine through
 * RestrictOnModel and VerifyAuthorizedFor. These call NotAllowed when IsAuthorizedFor fails.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class MachinePermissionRequiredRule : PersistenceRule<Machine, MachineResource>, ILoadRule, IQueryRule
    {
        readonly Permission permission;

        public MachinePermissionRequiredRule(Permission permission)
        {
            this.permission = permission;
        }

        public override string Description
        {
            get
            {
                return string.Format("Users must have the '{0}' permission in at least one environment for each machine.", permission);
            }
        }

        public bool InvalidatesETag
        {
            get
            {
                return false;
            }
        }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context = null) where TModel : class
        {
            // This guard makes the casts to IQueryBuilder<Machine> below valid.
            if (typeof(TModel) != typeof(Machine))
            {
                throw new System.InvalidOperationException("This rule acts only on the Machine model type.");
            }

            // Checked against the "environments-*" scope before any restrictions are read.
            OctopusPrincipal.Current.VerifyAuthorizedFor(permission, new[] { "environments-*" });
            var restrictions = OctopusPrincipal.Current.GetRestrictions(permission);
            return (IQueryBuilder<TModel>)CustomizeMachines((IQueryBuilder<Machine>)query, restrictions.ToList());
        }

        IQueryBuilder<Machine> CustomizeMachines(IQueryBuilder<Machine> query, IList<RestrictedGrant> restrictions)
        {
            // If any grant lacks an "environments" restriction, the query is left unfiltered.
            if (restrictions.Any(r => !r.Restrictions.Contains("environments")))
            {
                return query;
            }

            var environmentIds = restrictions
                .SelectMany(r => r.For("environments"))
                .ToList();

            // An empty id list also leaves the query unfiltered, instead of producing an empty OR
            // group.
            if (environmentIds.Count == 0)
            {
                return query;
            }

            var conditions = new ConditionBuilder();
            conditions.PushOr();
            foreach (var environmentId in environmentIds)
            {
                // For id Environments-1 this adds [EnvironmentIds] LIKE '%|Environments-1|%',
                // matching that id between pipe characters. Quotes in the id are doubled by
                // EscapeSqlLiteral.
                conditions.Condition(@"[EnvironmentIds] LIKE '%|", EscapeSqlLiteral(environmentId), @"|%'");
            }

            conditions.Pop();

            return query.Where(conditions.ToString());
        }

        static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel((Machine)model);
        }

        protected override void BeforeMap(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        protected override void AfterStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        void RestrictOnModel(Machine model)
        {
            // A null model is passed over without any check.
            if (model == null)
            {
                return;
            }

            VerifyAuthorizedFor(model);
        }

        public void VerifyAuthorizedFor(Machine machine)
        {
            if (!IsAuthorizedFor(machine))
            {
                OctopusPrincipal.Current.NotAllowed(permission, "You don't have the required permission in any of the environments that the machine is assigned to.");
            }
        }

        public bool IsAuthorizedFor(Machine machine)
        {
            // Null EnvironmentIds is handled the same as an empty collection.
            var environments = machine.EnvironmentIds ?? new ReferenceCollection();
            if (environments.Any())
            {
                // Permission in just one of the machine's environments is enough.
                return environments.Any(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, new[] { e }));
            }

            // Only a machine in no environment needs the administrator check.
            return OctopusPrincipal.Current.IsOctopusAdministrator();
        }
    }
}
