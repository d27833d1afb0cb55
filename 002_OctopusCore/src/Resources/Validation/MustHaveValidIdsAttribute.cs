/*
 * Validation attribute that checks each item of an enumerable property as an id string, stopping
 * at the first item that fails.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class MustHaveValidIdsAttribute : OctopusValidationAttribute
    {
        readonly string displayName;
        readonly int maxLength;

        public MustHaveValidIdsAttribute() : this(null, 50)
        {
        }

        public MustHaveValidIdsAttribute(string displayName = null, int maxLength = 50)
        {
            this.displayName = displayName;
            this.maxLength = maxLength;
        }

        /// <summary>
        /// Null passes, and a value that is not enumerable fails. A string is itself enumerable, so
        /// a string value is checked character by character.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var name = displayName ?? validationContext.MemberName;

            if (value == null) return ValidationResult.Success;

            if (!(value is IEnumerable valueAsEnumerable)) return new ValidationResult(name + " must be enumerable.");

            foreach (var item in valueAsEnumerable)
            {
                // Each item is compared through its ToString text, so typed ids are measured by
                // their string form, and a null item counts as empty.
                var itemAsString = item?.ToString();

                if (string.IsNullOrWhiteSpace(itemAsString))
                    return new ValidationResult("All items in '" + name + "' must not be empty.");

                // With the default limit of 50, an id of 50 characters passes and one of 51 fails,
                // and the message reports the limit.
                if (itemAsString.Length > maxLength)
                    return new ValidationResult($"All items in {name} must be a valid Id with no more than {maxLength} characters.");
            }

            return ValidationResult.Success!;
        }
    }
}
