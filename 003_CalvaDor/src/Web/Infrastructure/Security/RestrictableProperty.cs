/*
 * Describes one model property that a permission scope can restrict. It reads the property as a
 * string through a compiled delegate, and it turns a grant's ids for its scope into SQL equality
 * conditions on the column named after the property.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Nevermore;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security
{
    class RestrictableProperty
    {
        private readonly string scope;
        private readonly PropertyInfo pi;
        private readonly Func<object, string> getValue;

        public RestrictableProperty(string description, string scope, PropertyInfo pi)
        {
            Description = description;
            this.scope = scope;
            this.pi = pi;

            var t = pi.DeclaringType;
            var p = Expression.Parameter(typeof(object));
            // Compiles (object m) => ((DeclaringType)m).Property once, so later reads skip
            // reflection; building the lambda fails unless the property is string-typed.
            getValue = Expression.Lambda<Func<object, string>>(Expression.Property(Expression.Convert(p, t), pi), p).Compile();
        }

        public string Description { get; }

        public string GetValue(object model)
        {
            return getValue(model);
        }

        public string Scope => scope;

        public PropertyInfo Property => pi;

        /// <summary>
        /// Returns false and adds nothing when the grant has no ids for this scope. Otherwise it
        /// adds an OR of equality checks: for example, ids E1 and E2 on EnvironmentId give
        /// [EnvironmentId] = 'E1' OR [EnvironmentId] = 'E2'.
        /// </summary>
        public bool IsRestricted(RestrictedGrant restrictions, ConditionBuilder builder)
        {
            var grantedEnvironments = restrictions.For(scope).ToList();
            if (grantedEnvironments.Count == 0)
                return false;
            builder.PushOr();
            foreach (var id in grantedEnvironments)
            {
                builder.Condition("[", pi.Name, "] = '", id, "'");
            }
            
            builder.Pop();

            return true;
        }
    }
}
