/*
 * Validation attribute that requires a string property to begin with a configured prefix, and
 * reports the error message given to the constructor.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Resources.Validation
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class MustStartWithAttribute : OctopusValidationAttribute
    {
        readonly string startWith;

        public MustStartWithAttribute() : this("", "")
        {
        }

        public MustStartWithAttribute(string startWith, string errorMessage) : base(errorMessage)
        {
            this.startWith = startWith;
        }

        /// <summary>
        /// Null passes, and non-strings fail with a type message naming the member.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var name = validationContext.MemberName;

            if (value == null) return ValidationResult.Success;

            if (value is not string valueAsString)
            {
                return new ValidationResult(name + " must be a string.");
            }

            // Surrounding whitespace is trimmed first, so with the prefix "a", the value "  abc"
            // passes and "  bca" fails with ErrorMessageString.
            if (!valueAsString.Trim().StartsWith(startWith))
                return new ValidationResult(ErrorMessageString);

            return ValidationResult.Success!;
        }
    }
}
