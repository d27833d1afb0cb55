/*
 * Gets and replaces the dynamic extension feature options, held as a string-to-string dictionary.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.DynamicExtensions
{
    public interface IDynamicExtensionsFeaturesConfigurationStore
    {
        Dictionary<string, string> GetOptions();
        void SetOptions(Dictionary<string, string> configuration);
    }
}
