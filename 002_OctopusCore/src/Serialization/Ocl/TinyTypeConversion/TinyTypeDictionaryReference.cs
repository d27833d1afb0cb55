/*
 * Converts TinyType identifiers stored as values in a PropertiesDictionary, choosing which keys to
 * touch from SpecialVariableSchema.GetTinyTypesSchema(). Convert walks a snapshot of the keys and
 * skips empty values and keys not in the schema. Each remaining value is mapped either whole or as
 * a comma-separated list, and the result is written back into the same dictionary with the value's
 * sensitivity flag kept. Each failure carries a path built from the reference's path and the key,
 * plus the item index for lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class TinyTypeDictionaryReference : ITinyTypeReference
    {
        readonly string path;
        readonly PropertiesDictionary propertyBag;

        public TinyTypeDictionaryReference(string path, PropertiesDictionary propertyBag)
        {
            this.path = path;
            this.propertyBag = propertyBag;
        }

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            var failures = new List<MappingFailure>();
            // The keys are copied first so the loop reads a fixed list while the map methods
            // assign entries of propertyBag.
            var propertyKeys = propertyBag.Keys.ToArray();
            for (int i = 0; i < propertyKeys.Length; i++)
            {
                var key = propertyKeys[i];
                var v = propertyBag[key];

                // Missing or empty values have nothing to map and produce no failure.
                if (!v.HasValue || string.IsNullOrEmpty(v.Value)) continue;

                // The schema is fetched for each non-empty value. A key matched by more than one
                // schema entry makes SingleOrDefault throw.
                var variableDeclaration = SpecialVariableSchema.GetTinyTypesSchema().SingleOrDefault(x => x.SpecialVariableKey == key);

                if (variableDeclaration == null) continue;

                var variableType = variableDeclaration.VariableType;
                switch (variableType)
                {
                    case SpecialVariableType.String:
                        var error = MapValueOfPropertyValue(conversionFunc, key, v, variableDeclaration.TinyType);
                        if (error != null)
                        {
                            failures.Add(error);
                        }
                        break;
                    case SpecialVariableType.CsvString:
                        failures.AddRange(MapValueOfPropertyValueCsv(conversionFunc, key, v, variableDeclaration.TinyType));
                        break;
                    default:
                        // Any schema variable type other than String or CsvString throws.
                        throw new ArgumentOutOfRangeException();
                }    
            }

            return failures.ToArray();
        }

        private IEnumerable<MappingFailure> MapValueOfPropertyValueCsv(TinyTypeConversionFunc conversionFunc, string key, PropertyValue propertyValue, Type propertyType)
        {
            // For example, path P and key K give the path P["K"].
            var fullPath = path + "[\"" + key + "\"]";
            var failures = new List<MappingFailure>();
            // StringSplitOptions.None keeps empty entries and surrounding spaces, so "a,,b" yields
            // three identifiers, the middle one empty, and each is passed to conversionFunc.
            var identifiers = propertyValue.Value.Split(",", StringSplitOptions.None);
            var newIdentifiers = new List<string>();

            for (int i = 0; i < identifiers.Length; i++)
            {
                var identifier = identifiers[i];
                var identifierPath = $"{fullPath}[{i}]";

                if (conversionFunc(propertyType, identifier) is SuccessfulTinyTypeConversionResult r)
                {
                    newIdentifiers.Add(r.NewValue);
                }
                else
                {
                    // The failure path adds the item index, so the second item of P["K"] is
                    // reported as P["K"][1].
                    var error = new MappingFailure(identifier, identifierPath);
                    failures.Add(error);
                    newIdentifiers.Add(identifier); // Add back in the original
                }
            }

            var newValue = string.Join(",", newIdentifiers);
            // The entry is rewritten even when some items failed, because failed items keep their
            // original text: "a,b" where only b converts to "x" becomes "a,x".
            propertyBag[key] = new PropertyValue(newValue, propertyValue.IsSensitive);
            return failures;
        }

        private MappingFailure MapValueOfPropertyValue(TinyTypeConversionFunc conversionFunc, string key, PropertyValue propertyValue, Type propertyType)
        {
            var fullPath = path + "[\"" + key + "\"]";
            var userInput = propertyValue.Value;
            // On failure the entry is left unchanged and a single failure is returned; on success
            // the value is replaced and IsSensitive is kept.
            if (conversionFunc(propertyType, userInput) is not SuccessfulTinyTypeConversionResult r)
            {
                var error = new MappingFailure(userInput, fullPath);
                return error;
            }

            propertyBag[key] = new PropertyValue(r.NewValue, propertyValue.IsSensitive);
            // Null signals success, which Convert checks before adding to its failures.
            return null;
        }
    }
}
