using System;
using System.Collections.Generic;
using System.Reflection;
using Octopus.CoreUtilities.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    /// <summary>
    ///     Given an API dto which has any number of URLs, find the object which was resolved and produce a tiny type from the
    ///     dto
    /// </summary>
    /// <param name="obj">
    ///     an object containing many resolved links where we want to collect their corresponding tiny types and create
    ///     a single tiny type
    /// </param>
    public class TinyTypeCollectionReference : ITinyTypeReference
    {
        /// <summary>
        /// Dotted property path of the collection, used to build the per-entry location reported in
        /// each mapping failure.
        /// </summary>
        readonly string path;
        readonly PropertyInfo property;
        readonly object obj;

        public TinyTypeCollectionReference(string path, PropertyInfo property, object obj)
        {
            this.path = path;
            this.property = property;
            this.obj = obj;
        }

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            dynamic referenceCollectionPropertyValue = property.GetValue(obj);
            List<string> referenceIds = ReferenceCollectionToEnumerable(referenceCollectionPropertyValue);

            // An empty collection is left untouched: no conversion call, no element-type lookup
            // and no rewrite.
            if (!referenceIds.Any())
            {
                return Array.Empty<MappingFailure>();
            }

            // Element type comes from the collection's first generic argument, so the property's
            // runtime value must be a generic collection of string tiny types.
            var tinyType = GetTinyType(referenceCollectionPropertyValue);
            var mappingFailures = new List<MappingFailure>();
            var newVal = new List<string>();

            for (var index = 0; index < referenceIds.Count; index++)
            {
                var value = referenceIds[index];
                // Any result other than a successful one counts as unmapped; the entry is reported
                // with its index, e.g. "Roles[2]".
                if ((ITinyTypeConversionResult)conversionFunc(tinyType, value) is SuccessfulTinyTypeConversionResult result)
                {
                    newVal.Add(result.NewValue);
                    continue;
                }

                var failure = new MappingFailure(value, $"{path}[{index}]");
                mappingFailures.Add(failure);

                //should never get here, only if we are doing a lookup, the previous function call updated the id
                newVal.Add(value);
            }

            // The collection is cleared and refilled in place, so the object sees the new values
            // even though the property is never set; order and count match the input.
            Update(referenceCollectionPropertyValue, tinyType, newVal.ToArray());

            return mappingFailures.ToArray();
        }

        static Type GetTinyType(dynamic referenceCollectionToResolve)
        {
            return referenceCollectionToResolve.GetType().GetGenericArguments()[0];
        }

        /// <summary>
        /// Reads each element's Value as a string; a null collection throws here before the empty
        /// check.
        /// </summary>
        static List<string> ReferenceCollectionToEnumerable(dynamic referenceCollectionToResolve)
        {
            var values = new List<string>();

            foreach (var referenceId in referenceCollectionToResolve)
            {
                values.Add((string)referenceId.Value);
            }

            return values;
        }

        static void Update(dynamic referenceCollectionToResolve, Type tinyType, string[] newVal)
        {
            referenceCollectionToResolve.Clear();
            foreach (var value in newVal)
            {
                // Rebuilds each element as the same tiny type that was read, so the collection
                // keeps its element type.
                dynamic result = TinyType<string>.Create(tinyType, value);
                referenceCollectionToResolve.Add(result);
            }
        }
    }
}
