/*
 * A restriction scope whose check runs through another table. A caller-supplied function turns a
 * column name and the grant's ids into a SQL condition.
 */
using System;
using System.Linq;
using System.Reflection;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class ForeignPropertyRestrictionScope : PropertyRestrictionScope
    {
        private readonly Func<string, string[], string> conditionClause;
         
        public ForeignPropertyRestrictionScope(PropertyInfo property, string scope, string description, Func<string, string[], string> conditionClause)
            :base(property, scope, description)
        {
            this.conditionClause = conditionClause;
        }

        public string GetConditionClause(string foreignKeyColumnName, RestrictedGrant restriction)
        {
            // Passes the foreign key column name and the grant's ids for this scope, for example
            // "tenants", to the stored function, which inlines them into the SQL.
            return conditionClause(foreignKeyColumnName, restriction.For(Scope).ToArray());
        }
    }
}
