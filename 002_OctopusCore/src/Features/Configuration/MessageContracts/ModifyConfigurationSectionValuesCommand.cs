/*
 * Carries new values for one configuration section, typed as object, and adds its own validation
 * step that checks the attributes declared on that object's type.
 */
using CalvaDor.MessageContracts;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class ModifyConfigurationSectionValuesCommand : ICommand<ModifyConfigurationSectionValuesCommand, ModifyConfigurationSectionValuesResponse>, IValidatableObject
    {
        protected ModifyConfigurationSectionValuesCommand()
        {
        }

        public ModifyConfigurationSectionValuesCommand(ConfigurationSectionId id, object resource)
        {
            Id = id;
            Resource = resource;
        }

        [Required]
        public ConfigurationSectionId Id { get; set; }

        [Required]
        public object Resource { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();
            // validateAllProperties is true, so every validation attribute on Resource's
            // properties runs, not just Required; objects nested inside Resource are not walked.
            Validator.TryValidateObject(Resource, new ValidationContext(Resource), results, true);
            return results;
        }
    }
}
