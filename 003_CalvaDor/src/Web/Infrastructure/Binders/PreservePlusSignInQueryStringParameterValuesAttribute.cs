/*
 * Attaches a deduplicated, sorted list of property names to an action parameter. The constructor
 * requires at least one name, so ("b", "a", "b") gives ["a", "b"].
 */
using System;
using System.Linq;

namespace CalvaDor.Web.Infrastructure.Binders
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PreservePlusSignInQueryStringParameterValuesAttribute : Attribute
    {
        public PreservePlusSignInQueryStringParameterValuesAttribute(string firstPropertyName, params string[] additionalPropertyNames)
        {
            PropertyNames = new[] { firstPropertyName }
                .Concat(additionalPropertyNames)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
        }

        public string[] PropertyNames { get; }
    }
}
