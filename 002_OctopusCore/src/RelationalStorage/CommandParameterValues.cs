/*
 * Holds named SQL parameter values in a dictionary that ignores key case, and turns them into
 * SqlParameters. A collection value other than a string or byte array is expanded. PreprocessSql
 * rewrites each @name in the SQL text into a list @name_1, @name_2 and so on, and
 * ToSqlParameterCollection yields parameters numbered the same way. Both must therefore run over
 * the same unchanged set of values, or the SQL names and the parameter names will not line up.
 */
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Octopus.Core.Persistence;
using Octopus.TinyTypes;

namespace Octopus.Core.RelationalStorage;

public class CommandParameterValues : IEnumerable<KeyValuePair<string, object>>
{
    readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    public object this[string key]
    {
        get => values[key];
        set => values[key] = value;
    }

    /// <summary>
    /// Add throws on a key already present in any casing, while the indexer setter overwrites it.
    /// </summary>
    public void Add(string key, object value)
        => values.Add(key, value);

    public int Count => values.Count;

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        => values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();

    public string PreprocessSql(string sql)
    {
        foreach (var (key, value) in values)
        {
            // Strings and byte arrays are enumerable but are bound as single values, so they are
            // excluded here and in ToSqlParameterCollection.
            if (value is IEnumerable parameterValues and not string and not byte[])
            {
                // For example, key "Ids" with three values yields Ids_1, Ids_2 and Ids_3, so "IN
                // @Ids" becomes "IN (@Ids_1, @Ids_2, @Ids_3)". A leading @ on the key is trimmed
                // before it is re-added.
                var parameters = parameterValues.Cast<object>()
                    .Select((x,i) => $"{key}_{i+1}");

                // The lookahead ends a match only where the next character is not a word
                // character, $, @ or #, so @Id does not also rewrite @Ids. The key works with or
                // without a leading @.
                var pattern = Regex.Escape("@" + key.TrimStart('@')) + @"(?=[^\w\$@#_]|$)";

                // An empty collection yields an empty subquery, since "()" is not valid SQL in an
                // IN clause: "IN" then matches nothing and "NOT IN" matches every row.
                var replacementParameters = parameters.Any()
                    ? $"({string.Join(", ", parameters.Select(x => "@" + x.TrimStart('@')))})"
                    : "(SELECT NULL WHERE 1 = 0)";
                
                sql = Regex.Replace(
                    sql,
                    pattern,
                    match => replacementParameters,
                    RegexOptions.IgnoreCase);
            }
        }

        return sql;
    }

    public IEnumerable<SqlParameter> ToSqlParameterCollection()
    {
        foreach (var (key, value) in values)
        {
            if (value is IEnumerable parameterValues and not string and not byte[])
            {
                var parameterNumber = 1;
                foreach (var parameterValue in parameterValues)
                {
                    // The numbering starts at 1 to match the names that PreprocessSql wrote into
                    // the SQL.
                    var parameterKey = $"{key}_{parameterNumber++}";

                    yield return ContributeSqlParameter(parameterKey, parameterValue);
                }
            }
            else if (value is TableValuedParameter tvp)
            {
                // An empty record set is sent as a null Value rather than an empty sequence.
                yield return new SqlParameter(key, System.Data.SqlDbType.Structured)
                {
                    Value = tvp.DataRecords.Any()
                        ? tvp.DataRecords 
                        : null,
                    TypeName = tvp.TypeName
                };
            }
            else
            {
                yield return ContributeSqlParameter(key, value);
            }
        }
    }

    /// <summary>
    /// Unwraps string, int, long and Guid tiny types to their underlying value, turns null into
    /// DBNull.Value and an IDatabaseId into its string form. Any other value passes through
    /// unchanged.
    /// </summary>
    static SqlParameter ContributeSqlParameter(string key, object value)
    {
        return new SqlParameter(
            key,
            value switch
            {
                TinyType<string> tinyType => tinyType.Value,
                TinyType<int> tinyType => tinyType.Value,
                TinyType<long> tinyType => tinyType.Value,
                TinyType<Guid> tinyType => tinyType.Value,
                null => DBNull.Value,
                // The following is for legacy databases during the relational storage connector migration
                IDatabaseId id => id.ToString(),
                _ => value
            });
    }
}
