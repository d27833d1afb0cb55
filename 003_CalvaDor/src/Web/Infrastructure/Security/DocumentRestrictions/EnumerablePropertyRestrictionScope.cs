/*
 * Reads an id collection property from a model through a compiled delegate. The delegate is built
 * on first use and kept for later calls, so reflection runs only once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class EnumerablePropertyRestrictionScope : PropertyRestrictionScope
    {
        private Func<object, object> getValue;

        public EnumerablePropertyRestrictionScope(PropertyInfo property, string scope, string description)
            : base(property, scope, description)
        {
        }
        
        public override object GetPropertyValue(object model)
        {
            //avoid reflecting multiple times
            if (getValue == null)
            {
                var objParam = Expression.Parameter(typeof(object), "arg");
                // The delegate casts the object to the property's declaring type and reads the
                // property. The property type must be reference-convertible to
                // IEnumerable<string>, or building the lambda throws on the first call. A model of
                // another type throws when cast.
                var expr = Expression.Lambda<Func<object, IEnumerable<string>>>(Expression.Property(Expression.Convert(objParam, Property.DeclaringType), Property), objParam).Compile();
                getValue = expr;
            }

            return getValue(model);
        }
    }
}
