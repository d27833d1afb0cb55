/*
 * Plugs into Nancy's data-annotations validation so that this adapter handles only
 * OctopusValidationAttribute attributes and declines every other validation attribute.
 */
using System.ComponentModel.DataAnnotations;
using Nancy.Validation.DataAnnotations;
using Octopus.Core.Resources.Validation;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusValidationAdapter : DataAnnotationsValidatorAdapter
    {
        public OctopusValidationAdapter() : base("")
        {
        }
        
        public override bool CanHandle(ValidationAttribute attribute)
        {
            return attribute is OctopusValidationAttribute;
        }
    }
}
