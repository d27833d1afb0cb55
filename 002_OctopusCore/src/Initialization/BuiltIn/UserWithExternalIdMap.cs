/*
 * Maps UserWithExternalId onto the "User" table, with ExternalIdentifiers and ExternalId as
 * columns.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Initialization.BuiltIn
{
    public class UserWithExternalIdMap : DocumentMap<UserWithExternalId>
    {
        public UserWithExternalIdMap()
        {
            TableName = "User";
            Column(m => m.ExternalIdentifiers);
            Column(m => m.ExternalId);
        }
    }
}
