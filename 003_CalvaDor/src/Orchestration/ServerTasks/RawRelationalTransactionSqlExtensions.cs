using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// Runs given SQL with named parameters taken from the properties of an argument object through
    /// a raw transaction's database context. A collection argument used as "IN @name" is expanded
    /// into one parameter per item.
    /// </summary>
    public static class RawRelationalTransactionSqlExtensions
    {
        public static async Task<List<TDocument>> List<TDocument>(this IRawRelationalTransaction transaction, string sql, object args, CancellationToken cancellationToken)
            where TDocument : class
        {
            var parameters = new List<object>();
            foreach (var property in args.GetType().GetProperties())
            {
                var value = property.GetValue(args);
                if (value is IEnumerable items and not string)
                {
                    var names = new List<string>();
                    foreach (var item in items)
                    {
                        var name = $"{property.Name}{names.Count}";
                        names.Add("@" + name);
                        parameters.Add(new SqlParameter(name, item ?? DBNull.Value));
                    }

                    var list = names.Count == 0 ? "(NULL)" : $"({string.Join(", ", names)})";
                    sql = Regex.Replace(sql, $@"@{property.Name}\b", list);
                }
                else
                {
                    parameters.Add(new SqlParameter(property.Name, value ?? DBNull.Value));
                }
            }

            return await transaction.DbContext.Set<TDocument>().FromSqlRaw(sql, parameters.ToArray()).ToListAsync(cancellationToken);
        }
    }
}
