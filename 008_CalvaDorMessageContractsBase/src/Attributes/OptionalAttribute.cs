/*
 * Defines a property attribute whose validation always passes, so marking a property with it never
 * produces a validation error.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Base.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionalAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            return true;
        }

        /// <summary>
        /// The context-aware overload also ignores its inputs and reports success.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            return ValidationResult.Success;
        }
    }
}
