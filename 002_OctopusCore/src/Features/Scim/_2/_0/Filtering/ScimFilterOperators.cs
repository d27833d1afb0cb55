/*
 * Lookup tables between SCIM operator keywords and the comparison and logical operator enums, used
 * by the parser to recognise words and by nodes and error messages to print them back. Comparison
 * keywords come from a case-insensitive dictionary. Logical keywords are matched against the enum
 * member names, with not as the only unary operator and and/or as the binary ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public static class ScimFilterOperators
{
    /// <summary>
    /// Keys match case-insensitively, so "EQ" and "eq" both give EqualTo; each operator appears
    /// under one key, which the reverse lookup relies on.
    /// </summary>
    private static readonly Dictionary<string, ScimComparisonOperator> ComparisonOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        { "eq", ScimComparisonOperator.EqualTo },
        { "ne", ScimComparisonOperator.NotEqualTo },
        { "co", ScimComparisonOperator.Contains },
        { "sw", ScimComparisonOperator.StartsWith },
        { "ew", ScimComparisonOperator.EndsWith },
        { "gt", ScimComparisonOperator.GreaterThan },
        { "ge", ScimComparisonOperator.GreaterThanOrEqualTo },
        { "lt", ScimComparisonOperator.LessThan },
        { "le", ScimComparisonOperator.LessThanOrEqualTo },
        { "pr", ScimComparisonOperator.Present }
    };

    private static readonly ScimLogicalOperator[] LogicalUnaryOperators = [ScimLogicalOperator.Not, ];
    private static readonly ScimLogicalOperator[] LogicalBinaryOperators = [ScimLogicalOperator.And, ScimLogicalOperator.Or];

    public static bool TryGetComparisonOperator(string operatorString, out ScimComparisonOperator comparisonOperator)
    {
        return ComparisonOperators.TryGetValue(operatorString, out comparisonOperator);
    }

    /// <summary>
    /// Reverse lookup that scans the entries for the first key with this value, e.g. Contains gives
    /// "co".
    /// </summary>
    public static string GetComparisonOperator(ScimComparisonOperator comparisonOperator)
    {
        return ComparisonOperators
            .Where(kvp => kvp.Value == comparisonOperator)
            .Select(kvp => kvp.Key)
            .FirstOrDefault()!;
    }

    public static bool TryGetLogicalUnaryOperator(string operatorString, out ScimLogicalOperator logicalOperator)
    {
        return TryGetLogicalOperatorFrom(operatorString, LogicalUnaryOperators, out logicalOperator);
    }

    public static bool TryGetLogicalBinaryOperator(string operatorString, out ScimLogicalOperator logicalOperator)
    {
        return TryGetLogicalOperatorFrom(operatorString, LogicalBinaryOperators, out logicalOperator);
    }

    /// <summary>
    /// Compares the word to each enum name ignoring case, so "AND", "And" and "and" all match And.
    /// </summary>
    static bool TryGetLogicalOperatorFrom(string operatorString, ScimLogicalOperator[] possibleOperators, out ScimLogicalOperator logicalOperator)
    {
        foreach (var possibleOperator in possibleOperators)
        {
            if (string.Equals(operatorString, possibleOperator.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                logicalOperator = possibleOperator;
                return true;
            }
        }

        logicalOperator = ScimLogicalOperator.And; //cheap way to get around the compilers "this returned value can't be null"
        return false;
    }

    public static string GetLogicalOperator(ScimLogicalOperator logicalOperator)
    {
        // Lowers the enum name, so Or prints as "or".
        return logicalOperator.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Used by the node constructors to reject an operator of the wrong arity.
    /// </summary>
    public static bool IsUnaryOperator(ScimLogicalOperator logicalOperator)
    {
        return LogicalUnaryOperators.Contains(logicalOperator);
    }

    public static bool IsBinaryOperator(ScimLogicalOperator logicalOperator)
    {
        return LogicalBinaryOperators.Contains(logicalOperator);
    }
}
