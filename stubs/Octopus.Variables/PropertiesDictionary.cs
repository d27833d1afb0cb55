// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;
using Octostache;

namespace Octopus.Variables
{
    /// <summary>
    /// Property map keyed case-insensitively; values can be evaluated as variable expressions
    /// against the map itself.
    /// </summary>
    [JsonDictionary]
    public class PropertiesDictionary : Dictionary<string, PropertyValue>
    {
        [JsonConstructor]
        public PropertiesDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public PropertiesDictionary(IDictionary<string, PropertyValue> values) : base(values, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>Layers the maps: a key takes its value from the first map that holds it.</summary>
        public PropertiesDictionary(IEnumerable<PropertiesDictionary> layers) : this()
        {
            foreach (var layer in layers)
                foreach (var kvp in layer)
                    TryAdd(kvp.Key, kvp.Value);
        }

        /// <summary>A copy whose values are copies too.</summary>
        public PropertiesDictionary DeepClone()
        {
            var result = new PropertiesDictionary();
            foreach (var kvp in this)
                result[kvp.Key] = kvp.Value?.DeepClone()!;
            return result;
        }

        /// <summary>Gets a value and evaluates it against the other entries. Builds a variable dictionary on each call.</summary>
        public string? GetAndEvaluate(string key) => BuildVariableDictionary().Get(key);

        /// <summary>Evaluates an expression whose variables are this map's entries.</summary>
        public string? Evaluate(string expression) => BuildVariableDictionary().Evaluate(expression);

        VariableDictionary BuildVariableDictionary()
        {
            var result = new VariableDictionary();
            foreach (var kvp in this)
                result.Set(kvp.Key, kvp.Value?.Value);
            return result;
        }
    }
}
