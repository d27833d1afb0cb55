/*
 * Marker methods for ROW_NUMBER window functions in EF Core queries, taking zero to three
 * partition values followed by an order-by clause. Their bodies always throw, so they only work
 * inside a query that RowNumberFunctionTranslator translates.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Persistence.Database.Functions.Relational;

public static class RowNumberFunctionExtensionMethods
{
    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static long RowNumber(this DbFunctions _, WindowFunctionOrderByClause orderBy)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }

    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static long RowNumber<T>(this DbFunctions _, T partitionBy, WindowFunctionOrderByClause orderBy)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }

    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static long RowNumber<T1, T2>(this DbFunctions _, T1 partitionBy1, T2 partitionBy2, WindowFunctionOrderByClause orderBy)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }

    [Obsolete("This is used to ease ORM migration, and should not be used in new code")]
    public static long RowNumber<T1, T2, T3>(this DbFunctions _, T1 partitionBy1, T2 partitionBy2, T3 partitionBy3, WindowFunctionOrderByClause orderBy)
    {
        throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
    }
}
