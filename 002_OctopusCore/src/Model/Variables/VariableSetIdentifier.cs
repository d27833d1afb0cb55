/*
 * Defines the abstract identifier for variable sets and a JSON converter that picks the concrete
 * record from the Type property. A Type of Database deserializes into VariableSetDatabaseId and
 * Git into VariableSetGitId.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Variables
{
    public abstract record VariableSetIdentifier : IComparable, IPersistenceTypedId
    {
        public abstract VariableSetIdentifierType Type { get; }
        public abstract int CompareTo(object? obj);
        public abstract string ToLegacyStringId();
    }

    public class VariableSetIdentifierJsonConverter : InheritedClassConverter<VariableSetIdentifier, VariableSetIdentifierType>
    {
        /// <summary>
        /// A new identifier kind needs an entry here, next to its own Type value, for the converter
        /// to map it to a concrete type.
        /// </summary>
        private static readonly IDictionary<VariableSetIdentifierType, Type> VariableSetTypeMappings = new Dictionary<VariableSetIdentifierType, Type>
        {
            { VariableSetIdentifierType.Database, typeof(VariableSetDatabaseId) },
            { VariableSetIdentifierType.Git, typeof(VariableSetGitId) }
        };

        protected override IDictionary<VariableSetIdentifierType, Type> DerivedTypeMappings => VariableSetTypeMappings;
        protected override string TypeDesignatingPropertyName => nameof(VariableSetIdentifier.Type);
    }
}
