/*
 * Converts between a properties dictionary and a plain dictionary of string keys to property
 * values for export and import, calling DeepClone on every value in both directions while keys are
 * copied unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    public class PropertiesDictionaryPropertyConverter : IExportablePropertyConverter<PropertiesDictionary, Dictionary<string, PropertyValue>>
    {
        public static PropertiesDictionary Import(Dictionary<string, PropertyValue> input) => new(input.ToDictionary(x => x.Key, x => x.Value.DeepClone()));

        public static Dictionary<string, PropertyValue> Export(PropertiesDictionary input) => input.ToDictionary(x => x.Key, x => x.Value.DeepClone());
    }
}
