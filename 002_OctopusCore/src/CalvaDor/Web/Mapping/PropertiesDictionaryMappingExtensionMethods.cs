/*
 * Turns each property dictionary entry into a key and resource pair, converting the value with
 * ToResource. Select is lazy, so the conversion runs only when the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Mapping
{
    public static class PropertiesDictionaryMappingExtensionMethods
    {
        public static IEnumerable<KeyValuePair<string, PropertyValueResource>> MapToResources(this Octopus.Variables.PropertiesDictionary properties)
        {
            return properties.Select(p => new KeyValuePair<string, PropertyValueResource>(p.Key, p.Value.ToResource()));
        }
    }
}
