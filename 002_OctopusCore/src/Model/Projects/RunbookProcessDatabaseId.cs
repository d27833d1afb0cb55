/*
 * Identifier for a runbook process stored in the database, wrapping one string that ToString and
 * ToLegacyStringId both return unchanged, with Database as its reported kind.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Represents the identifier of a runbook process that is persisted in the database.
    /// </summary>
    [DebuggerDisplay("RunbookProcessDatabaseId {{ Value = {Value} }}")]
    public record RunbookProcessDatabaseId(
        string Value
    ) : RunbookProcessIdentifier, IDatabaseId
    {
        public override RunbookProcessIdentifierType Type => RunbookProcessIdentifierType.Database;

        public override int CompareTo(object obj)
        {
            // Ordering is ordinal on Value, so "B" sorts before "a". Null sorts first because 1 is
            // returned, and any other object type throws ArgumentException.
            return obj switch
            {
                null => 1,
                RunbookProcessDatabaseId type => string.Compare(Value, type.Value, StringComparison.Ordinal),
                _ => throw new ArgumentException("Object is not a RunbookProcessDatabaseId")
            };
        }

        public override string ToString() => ToLegacyStringId();

        public override string ToLegacyStringId() => Value;
    }
}
