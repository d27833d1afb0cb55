/*
 * Marker methods that build a WindowFunctionOrderByClause for RowNumber: OrderBy or
 * OrderByDescending starts the clause and ThenBy appends a column, which
 * WindowedOrderByFunctionTranslator treats as ascending. Each body throws, so the chain only has
 * meaning inside a translated query.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Persistence.Database.Functions.Relational;

public static class WindowedOrderByFunctionExtensionMethods
{
    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static WindowFunctionOrderByClause OrderBy<T>(this DbFunctions _, T column)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }

    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static WindowFunctionOrderByClause OrderByDescending<T>(this DbFunctions _, T column)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }

    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static WindowFunctionOrderByClause ThenBy<T>(this WindowFunctionOrderByClause _, T column)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }
}


public sealed class WindowFunctionOrderByClause
{
    /// <summary>
    /// The private constructor means no clause value can exist at runtime; the type only gives the
    /// marker chain its signatures.
    /// </summary>
    private WindowFunctionOrderByClause()
    {
    }
}
