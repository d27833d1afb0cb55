/*
 * Validation attribute that accepts a value only when the icon loader knows that id. Otherwise it
 * fails with a message naming the id.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Icons
{
    public class ValidIconIdAttribute: ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A non-string value fails this cast and throws instead of returning a validation
            // error.
            var id = (string)value;
            // The icon loader must be resolvable from the validation context's service provider.
            var iconLoader = (IIconLoader)validationContext.GetService(typeof(IIconLoader));
            if (!iconLoader.ContainsIconId(id))
            {
                return new ValidationResult($"The icon with ID '{id}' does not exist.");
            }
            
            return ValidationResult.Success;
        }
    }
}
