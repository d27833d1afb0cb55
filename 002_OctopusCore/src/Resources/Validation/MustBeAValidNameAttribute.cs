/*
 * Validation attribute for name properties, which applies its checks in a fixed order and returns
 * the first failure.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class MustBeAValidNameAttribute : OctopusValidationAttribute
    {
        readonly string displayName;
        readonly int maxLength;

        public MustBeAValidNameAttribute() : this(null, 200)
        {
        }

        /// <summary>
        /// A null displayName makes error messages use the validated member's name; maxLength is
        /// measured in characters.
        /// </summary>
        public MustBeAValidNameAttribute(string displayName = null, int maxLength = 200)
        {
            this.displayName = displayName;
            this.maxLength = maxLength;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var name = displayName ?? validationContext.MemberName;

            // Null fails here with the "must be a string" message, because the type pattern never
            // matches null.
            if (!(value is string valueAsString)) return new ValidationResult(name + " must be a string.");

            if (string.IsNullOrWhiteSpace(valueAsString)) return new ValidationResult(name + " is required.");

            // Rejects the word "all" in any letter case, for example "ALL" or "All".
            if (valueAsString.Equals("all", StringComparison.OrdinalIgnoreCase))
                return new ValidationResult($"'{name}' must not be equal to 'all'.");

            // With the default limit of 200, a 200-character name passes and a 201-character name
            // fails.
            if (valueAsString.Length > maxLength)
                return new ValidationResult($"{name} length cannot be larger than {maxLength}.");

            return ValidationResult.Success!;
        }
    }
}
