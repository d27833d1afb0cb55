/*
 * Defines the system-scoped command that carries feature values as string key/value pairs, and its
 * response, which returns values wrapped in a feature values resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DynamicExtensions.MessageContracts
{
    [MessageContract]
    public class SetDynamicExtensionsFeaturesValuesCommand :
        ICommand<SetDynamicExtensionsFeaturesValuesCommand, SetDynamicExtensionsFeaturesValuesResponse>,
        ISystemScoped
    {
        protected SetDynamicExtensionsFeaturesValuesCommand()
        {
        }

        /// <summary>
        /// Stores the caller's dictionary itself rather than a copy, so later changes made by the
        /// caller show through Values.
        /// </summary>
        public SetDynamicExtensionsFeaturesValuesCommand(Dictionary<string, string> values)
        {
            Values = values;
        }

        /// <summary>
        /// Marked Required, yet it stays null after the protected constructor until something
        /// assigns it.
        /// </summary>
        [Required] public Dictionary<string, string> Values { get; set; } = null!;
    }

    [MessageContract]
    public class SetDynamicExtensionsFeaturesValuesResponse
    {
        protected SetDynamicExtensionsFeaturesValuesResponse()
        {
        }

        public SetDynamicExtensionsFeaturesValuesResponse(DynamicExtensionsFeaturesValuesResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Also left null by the protected constructor until something assigns it.
        /// </summary>
        [Required] public DynamicExtensionsFeaturesValuesResource Resource { get; set; } = null!;
    }
}
