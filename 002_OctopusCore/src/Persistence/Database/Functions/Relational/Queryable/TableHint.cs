/*
 * SQL Server table hints as case-sensitive string tiny types; the private constructor lets only
 * this class create them, and it defines five.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public sealed class TableHint : CaseSensitiveStringTinyType
{
    TableHint(string value) : base(value)
    {
    }

    public static readonly TableHint NoLock = new("NOLOCK");
    public static readonly TableHint UpdLock = new("UPDLOCK");
    public static readonly TableHint RowLock = new("ROWLOCK");
    public static readonly TableHint NoWait = new("NOWAIT");
    public static readonly TableHint ReadPast = new("READPAST");
}
