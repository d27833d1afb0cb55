/*
 * Validation attribute that lets a null or empty collection pass, but requires at least one
 * non-blank item when any items exist.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NonEmptyCollectionItemAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            var list = ((IEnumerable)(value ?? new string[] { })).OfType<object>().ToArray();

            // Returning here lets null and [] pass. ["", " "] goes on to fail below, and ["", "x"]
            // passes.
            if (list.Length == 0) return true;

            return list.Any(v => v != null && !string.IsNullOrWhiteSpace(v.ToString()));
        }
    }
}
