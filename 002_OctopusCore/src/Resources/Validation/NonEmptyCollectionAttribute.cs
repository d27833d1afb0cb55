/*
 * Validation attribute that requires a collection to contain at least one item whose text is not
 * blank.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NonEmptyCollectionAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // Null is treated as an empty array and so fails. A value that is not enumerable makes
            // this cast throw InvalidCastException.
            var collection = (IEnumerable)(value ?? new string[] { });

            // OfType drops null items; an item passes only when its ToString text is not
            // whitespace, so ["", " "] fails.
            return collection.OfType<object>().Any(v => v != null && !string.IsNullOrWhiteSpace(v.ToString()));
        }
    }
}
