/*
 * Abstract base for the validation attributes here, which forwards each of its three constructors
 * to the matching ValidationAttribute constructor and adds no logic of its own.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Resources.Validation
{
    public abstract class OctopusValidationAttribute : ValidationAttribute
    {
        protected OctopusValidationAttribute()
        {
        }

        protected OctopusValidationAttribute(string errorMessage) : base(errorMessage)
        {
        }

        protected OctopusValidationAttribute(Func<string> errorMessageAccessor) : base(errorMessageAccessor)
        {
        }
    }
}
