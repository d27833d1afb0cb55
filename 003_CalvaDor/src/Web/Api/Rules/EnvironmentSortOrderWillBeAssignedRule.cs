/*
 * Before an environment is stored, sets its SortOrder when the mapped value is zero or negative.
 * The new value is the count of environments that the transaction's query returns.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class EnvironmentSortOrderWillBeAssignedRule : PersistenceRule<DeploymentEnvironment, EnvironmentResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description =>
            "If the SortOrder property is 0, it will be automatically set to the highest number so that the environment appears at the end of the list.";

        protected override void AfterMapBeforeStore(DeploymentEnvironment model, EnvironmentResource resource, ISpecialRuleContext context)
        {
            var target = model;
            if (target.SortOrder <= 0)
            {
                // Example: when the query counts 4 environments, SortOrder becomes 4. Positive
                // values supplied by the caller are kept as they are.
                target.SortOrder = Transaction.Query<DeploymentEnvironment>().Count();
            }
        }
    }
}
