/*
 * Turns FluentValidation failures into a flat message list or a per-property message map.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ValidationResultExtensionMethods
    {
        /// <summary>
        /// A message is kept once even if several properties report it, and the survivors are
        /// grouped by first-seen property: (A,x),(B,y),(A,z),(B,x) gives x, z, y.
        /// </summary>
        public static string[] GetErrorsGroupedByProperty(this ValidationResult validationResult)
        {
            return validationResult.Errors
                .DistinctBy(t => t.ErrorMessage)
                .Select(t => new { PropertyName = t.PropertyName, ErrorMessage = t.ErrorMessage })
                .ToLookup(t => t.PropertyName, t => t.ErrorMessage)
                .SelectMany(entry => entry)
                .ToArray();
        }

        /// <summary>
        /// Duplicates are removed per property and message pair, so the same input gives A: "x z"
        /// and B: "y x".
        /// </summary>
        public static Dictionary<string, string> GetErrorDetailsGroupedByProperty(this ValidationResult validationResult)
        {
            return validationResult.Errors
                .DistinctBy(t => t.PropertyName + "-" + t.ErrorMessage)
                .Select(t => new { PropertyName = t.PropertyName, ErrorMessage = t.ErrorMessage })
                .ToLookup(t => t.PropertyName, t => t.ErrorMessage)
                .ToDictionary(entry => entry.Key, entry => string.Join(" ", entry.ToArray()));
        }
    }
}
