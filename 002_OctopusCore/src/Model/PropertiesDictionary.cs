using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Octostache;

namespace Octopus.Core.Model
{
    /// <summary>
    /// String-keyed property map compared case-insensitively; values can be evaluated as variable
    /// expressions.
    /// </summary>
    [JsonDictionary]
    public class PropertiesDictionary : Dictionary<string, PropertyValue>
    {
        public PropertiesDictionary(IDictionary<string, PropertyValue> values) : base(values, StringComparer.OrdinalIgnoreCase)
        {
        }

        [JsonConstructor]
        public PropertiesDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// This overload builds with the default, case-sensitive comparer, so keys differing only
        /// in case stay separate and lookups are case-sensitive. When the same key appears in
        /// several sources, the first dictionary wins: ({a:1},{a:2}) yields a=1.
        /// </summary>
        public PropertiesDictionary(params IDictionary<string, PropertyValue>[] propertiesDictionaries) : base(Merge(propertiesDictionaries))
        {
        }

        /// <summary>
        /// Duplicate keys are grouped in the lookup first, so ToDictionary never sees a repeated
        /// key.
        /// </summary>
        static IDictionary<T, U> Merge<T, U>(IDictionary<T, U>[] dictionaries)
        {
            return dictionaries.SelectMany(dict => dict)
                               .ToLookup(pair => pair.Key, pair => pair.Value)
                               .ToDictionary(group => group.Key, group => group.First());
        }
        
        /// <summary>
        /// Gets a value from the dictionary and evaluates it if necessary. This is a little expensive, so should only be used when needed!
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetAndEvaluate(string key)
        {
            // A new variable dictionary is built on every call, which costs work proportional to
            // the number of entries.
            return BuildVariableDictionary().Get(key);
        }
        
        /// <summary>
        /// Evaluates an expression The dictionary keys resolve to dictionary values, eg foo = bar; $(foo) = 'bar'. This is a little expensive, so should only be used when needed!
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public string Evaluate(string expression)
        {
            return BuildVariableDictionary().Evaluate(expression);
        }

        VariableDictionary BuildVariableDictionary()
        {
            var result = new VariableDictionary();
            // The inner Value of each PropertyValue is copied into the variable dictionary.
            foreach (var kvp in this)
                result.Set(kvp.Key, kvp.Value.Value);

            return result;
        }
    }
}
