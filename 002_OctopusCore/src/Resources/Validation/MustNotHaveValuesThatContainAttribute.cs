/*
 * Validation attribute that fails when any string in an enumerable property contains a configured
 * substring, and names the offending item by its index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class MustNotHaveValuesThatContainAttribute : OctopusValidationAttribute
    {
        readonly string disallowedString;
        readonly string characterDescription;

        public MustNotHaveValuesThatContainAttribute() : this("", null)
        {
        }

        /// <summary>
        /// When characterDescription is null, the message quotes the substring itself, so "/" is
        /// described as '/'.
        /// </summary>
        public MustNotHaveValuesThatContainAttribute(string disallowedString, string characterDescription = null)
        {
            this.disallowedString = disallowedString;
            this.characterDescription = characterDescription ?? ("'" + disallowedString + "'");
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var name = validationContext.MemberName;

            // Null passes, while a value that is not an enumerable of strings fails with a type
            // message.
            if (value == null) return ValidationResult.Success;

            if (!(value is IEnumerable<string> valueAsStringEnumerable))
                return new ValidationResult(name + " must be an enumerable of strings.");

            var index = 0;

            foreach (var item in valueAsStringEnumerable)
            {
                // The index advances for every item, including the blank items skipped below, so
                // the reported position matches the item's real place in the sequence.
                var itemName = $"{name}[{index++}]";

                // Blank items are never flagged, and string.Contains compares ordinally. For
                // example, Tags = ["a", "b/c"] with "/" fails as "Tags[1] may not contain '/'.".
                if (!string.IsNullOrWhiteSpace(item) && item.Contains(disallowedString))
                    return new ValidationResult(itemName + " may not contain " + characterDescription + ".");
            }

            return ValidationResult.Success!;
        }
    }
}
