/*
 * Identifies a database-backed variable set by a single string value. Ordering is ordinal on
 * Value, and the legacy string id and ToString both return Value unchanged. The two factories
 * build the value from an owner id through VariableSet.GetIdStringForOwner.
 */
using System;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Variables
{
    public record VariableSetDatabaseId(string Value) : VariableSetIdentifier, IDatabaseId
    {
        public override VariableSetIdentifierType Type => VariableSetIdentifierType.Database;

        /// <summary>
        /// A null argument sorts before this id. Any other identifier kind, such as a
        /// VariableSetGitId, throws, so a mixed list of identifiers cannot be sorted.
        /// </summary>
        public override int CompareTo(object? obj)
            => obj switch
                {
                    null => 1,
                    VariableSetDatabaseId dbId => string.Compare(Value, dbId.Value, StringComparison.Ordinal),
                    
                    _ => throw new ArgumentException("Object is not a VariableSetDatabaseId")
                };

        public override string ToLegacyStringId() => Value;
        public override string ToString() => ToLegacyStringId();

        public static VariableSetDatabaseId DeriveFromProjectId(ProjectId projectId)
        {
            return new VariableSetDatabaseId(VariableSet.GetIdStringForOwner(projectId.Value));
        }

        public static VariableSetDatabaseId DeriveFromOwnerId(string ownerId)
        {
            return new VariableSetDatabaseId(VariableSet.GetIdStringForOwner(ownerId));
        }
    }
}
