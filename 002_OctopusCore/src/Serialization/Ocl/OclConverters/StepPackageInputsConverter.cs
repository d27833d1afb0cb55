/*
 * Converts step-package inputs held as a JObject into OCL elements and back. ToElements runs each
 * top-level property through a recursive helper. That helper emits blocks for objects and for
 * non-empty arrays of objects, and an attribute with a converted value for everything else.
 * FromElement requires a block and rebuilds the JSON by grouping the block's elements by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// Converts the inputs of a step-package action (free JSON shaped by the step package's schema)
    /// to the elements of its "inputs" block and back: plain values and lists become attributes,
    /// objects become nested blocks named by their property, and a list of objects becomes one block
    /// per item under the same name.
    /// </summary>
    public class StepPackageInputsConverter
    {
        public IEnumerable<IOclElement> ToElements(DeploymentAction action, JObject inputs)
        {
            var elements = new List<IOclElement>();
            // Property order is kept, because each top-level property appends its elements in
            // sequence.
            foreach (var property in inputs.Properties())
                elements.AddRange(ToElements(property.Name, property.Value));
            return elements;
        }

        static IEnumerable<IOclElement> ToElements(string name, JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    // A nested object becomes a block with no labels, and its properties are
                    // converted recursively. An empty object gives an empty block.
                    yield return new OclBlock(name, Array.Empty<string>(), obj.Properties().SelectMany(p => ToElements(p.Name, p.Value)).ToList());
                    break;
                // Example: "targets": [{...}, {...}] gives two blocks, both named targets. An
                // empty array, or one that mixes objects with other values, falls to the default
                // arm and becomes an attribute.
                case JArray array when array.Count > 0 && array.All(i => i is JObject):
                    foreach (var item in array.Cast<JObject>())
                        yield return new OclBlock(name, Array.Empty<string>(), item.Properties().SelectMany(p => ToElements(p.Name, p.Value)).ToList());
                    break;
                default:
                    yield return new OclAttribute(name, ToValue(token));
                    break;
            }
        }

        /// <summary>
        /// Integers become long and floats become decimal. Any other JValue becomes its text. An
        /// array whose items are all strings becomes a string array, and so does an empty array,
        /// since All holds on no items. Any other array becomes an object array of converted items,
        /// and an object inside an attribute value becomes a dictionary.
        /// </summary>
        static object? ToValue(JToken token) => token switch
        {
            JValue { Type: JTokenType.Null or JTokenType.Undefined } => null,
            JValue { Type: JTokenType.Integer } value => value.Value<long>(),
            JValue { Type: JTokenType.Float } value => value.Value<decimal>(),
            JValue { Type: JTokenType.Boolean } value => value.Value<bool>(),
            JValue value => value.ToString(),
            JArray array => array.All(i => i.Type == JTokenType.String) ? array.Select(i => i.Value<string>()!).ToArray() : array.Select(ToValue).ToArray(),
            JObject obj => obj.Properties().ToDictionary(p => p.Name, p => ToValue(p.Value)),
            _ => token.ToString()
        };

        public JObject FromElement(DeploymentAction action, IOclElement element)
        {
            // Anything but a body is rejected, such as an attribute named for the inputs. The
            // message names both the element and the action.
            if (element is not OclBody body)
                throw new OclException($"The '{element.Name}' of the action '{action.Name}' must be a block");
            return FromBody(body);
        }

        static JObject FromBody(OclBody body)
        {
            var result = new JObject();
            // Elements that share a name are handled together, and the groups keep the order in
            // which each name first appears.
            foreach (var group in body.GroupBy(e => e.Name))
            {
                var items = group.ToList();
                // One attribute becomes a JSON value, one block becomes an object, and several
                // blocks with one name become an array of objects. This undoes the per-item blocks
                // that ToElements makes. A one-item array of objects therefore comes back as a
                // plain object. Repeated attributes, or an attribute mixed with blocks of the same
                // name, raise the 'appears more than once' error.
                if (items.Count == 1 && items[0] is OclAttribute attribute)
                    result[group.Key] = FromValue(attribute.Value);
                else if (items.All(i => i is OclBody))
                    result[group.Key] = items.Count == 1 ? FromBody((OclBody)items[0]) : new JArray(items.Select(i => FromBody((OclBody)i)));
                else
                    throw new OclException($"The input '{group.Key}' appears more than once");
            }

            return result;
        }

        /// <summary>
        /// An OclStringLiteral is unwrapped to its text. A dictionary becomes an object with its
        /// keys turned into strings, any other sequence becomes an array, and an unknown type
        /// becomes its ToString. String is matched before IEnumerable, so it stays a single value
        /// rather than a list of characters.
        /// </summary>
        static JToken FromValue(object? value) => value switch
        {
            null => JValue.CreateNull(),
            OclStringLiteral literal => new JValue(literal.Value),
            string or bool or long or int or decimal or double => new JValue(value),
            IDictionary map => new JObject(map.Keys.Cast<object>().Select(k => new JProperty(Convert.ToString(k)!, FromValue(map[k])))),
            IEnumerable list => new JArray(list.Cast<object?>().Select(FromValue)),
            _ => new JValue(value.ToString())
        };
    }
}
