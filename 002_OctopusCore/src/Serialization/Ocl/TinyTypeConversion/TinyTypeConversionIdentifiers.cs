/*
 * Collects, per tiny type, the distinct string values passed through a conversion func, without
 * changing them. The collector func records each value and returns it unchanged as a success, so
 * handing it to a converter gathers identifiers and leaves the values as they were. The strategy
 * given at construction sets which kind of identifier the collected values are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class TinyTypeConversionIdentifiers
    {
        /// <summary>
        /// Each HashSet drops duplicates, so a value seen twice for the same type counts once in
        /// TotalIdentifiers.
        /// </summary>
        public Dictionary<Type, HashSet<string>> Identifiers { get; private set; } = new Dictionary<Type, HashSet<string>>();
        public readonly TinyTypeConversionIdentifierType IdentifierType;

        public TinyTypeConversionIdentifiers(TinyTypeConversionStrategy strategy)
        {
            IdentifierType = GetConversionIdentifierType(strategy);
            // Wrapping Add as a TinyTypeConversionFunc lets any code that accepts a conversion
            // func feed this collector.
            ConversionIdentifierCollector = (tinyType, currentValue) =>
            {
                Add(tinyType, currentValue);
                return new SuccessfulTinyTypeConversionResult(currentValue);
            };
        }

        public TinyTypeConversionFunc ConversionIdentifierCollector { get; private set; }

        public int TotalIdentifiers => Identifiers.Sum(t => t.Value.Count);

        public string[] IdentifiersForType(Type type)
        {
            // A type that was never seen gives an empty array instead of throwing.
            if (!Identifiers.ContainsKey(type))
                return Array.Empty<string>();

            return Identifiers[type].ToArray();
        }

        public bool TypeIsRequired(Type type)
        {
            return Identifiers.ContainsKey(type);
        }

        void Add(Type type, string value)
        {
            if (!Identifiers.ContainsKey(type))
                Identifiers.Add(type, new HashSet<string>());

            Identifiers[type].Add(value);
        }

        static TinyTypeConversionIdentifierType GetConversionIdentifierType(TinyTypeConversionStrategy strategy)
        {
            // The identifier type comes from the source side of the strategy, so NameToId and
            // NameToSlug both give Name; any strategy not listed throws.
            switch (strategy)
            {
                case TinyTypeConversionStrategy.NameToId:
                case TinyTypeConversionStrategy.NameToSlug:
                    return TinyTypeConversionIdentifierType.Name;
                case TinyTypeConversionStrategy.IdToName:
                case TinyTypeConversionStrategy.IdToSlug:
                    return TinyTypeConversionIdentifierType.Id;
                case TinyTypeConversionStrategy.SlugToId:
                    return TinyTypeConversionIdentifierType.Slug;
                default:
                    throw new ArgumentOutOfRangeException($"Unhandled {nameof(TinyTypeConversionStrategy)}: {strategy}");
            }
        }
    }
}
