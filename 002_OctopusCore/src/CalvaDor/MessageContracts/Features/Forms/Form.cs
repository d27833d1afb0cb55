/*
 * Holds a form as an ordered list of elements plus a string map of values keyed by name. Json.NET
 * builds it through the parameterless constructor. Code builds it through the other one, which
 * copies its inputs. DeepClone goes through that copying constructor, so a clone gets its own
 * list, element objects and dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvaDor.MessageContracts.Features.Forms
{
    public class Form
    {
        /// <summary>
        /// Json.NET calls this constructor. Because both properties use
        /// ObjectCreationHandling.Replace, the deserializer assigns freshly built collections
        /// rather than adding to these.
        /// </summary>
        [JsonConstructor]
        public Form()
        {
            Elements = new List<FormElement>();
            Values = new Dictionary<string, string>();
        }

        public Form(IEnumerable<FormElement> elements = null, IDictionary<string, string> values = null)
        {
            // Keys match ignoring case, so "Port" and "port" are one entry; the caller's
            // dictionary is copied, not kept.
            Values = values != null
                ? new Dictionary<string, string>(values, System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            Elements = elements != null ? elements.ToList() : new List<FormElement>();
        }
        
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public Dictionary<string, string> Values { get; private set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<FormElement> Elements { get; private set; }

        /// <summary>
        /// A copy whose element list and values can change without touching this form; the controls,
        /// which do not change, are shared.
        /// </summary>
        public Form DeepClone()
        {
            // Each element is rebuilt from its five properties, and the values pass through the
            // constructor, which copies them.
            return new Form(Elements.Select(e => new FormElement(e.Name, e.Control, e.IsValueRequired, e.IsImportant, e.ShouldBeIgnoredOnCapture)), Values);
        }
    }
}
