/*
 * Holds the default maximum column lengths used in relational storage for ids, strings, long
 * strings, foreign keys, enums and thumbprints.
 */
namespace Octopus.Core.RelationalStorage
{
    internal static class ColumnMapping
    {
        internal const int DefaultMaxIdLength = 50;
        internal const int DefaultMaxLongStringLength = 2000;
        internal const int DefaultMaxStringLength = 200;
        internal const int DefaultMaxForeignKeyIdLength = 50;
        internal const int DefaultMaxEnumLength = 50;
        internal const int DefaultMaxThumbprintLength = 128;
    }
}
