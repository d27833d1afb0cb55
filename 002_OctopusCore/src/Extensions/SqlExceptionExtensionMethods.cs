/*
 * Tells whether a SqlException is a command timeout or a user cancellation by searching its error
 * messages for fixed text. The overloads that take any Exception look at the exception itself,
 * then at its direct InnerException only.
 */
using System.Linq;
using Microsoft.Data.SqlClient;

namespace Octopus.Core.Extensions
{
    public static class SqlExceptionExtensionMethods
    {
        public static bool IsCommandTimeout(this SqlException ex)
        {
            // True when any error message contains the text. The Contains check is ordinal and
            // case-sensitive.
            return ex.Errors.Cast<SqlError>().Any(err => err.Message.Contains("Execution Timeout Expired"));
        }

        public static bool IsOperationCancelled(this SqlException ex)
        {
            return ex.Errors.Cast<SqlError>().Any(err => err.Message.Contains("Operation cancelled by user"));
        }

        public static bool IsSqlCommandTimeout(this System.Exception ex)
        {
            if (ex is SqlException sqlException) 
                return sqlException.IsCommandTimeout();
            
            // A null ex falls through here to false, because ?. yields null and null never matches
            // the pattern.
            if (ex?.InnerException is SqlException innerSqlException) 
                return innerSqlException.IsCommandTimeout();
                
            return false;
        }

        public static bool IsSqlOperationCancelled(this System.Exception ex)
        {
            if (ex is SqlException sqlException)
                return sqlException.IsOperationCancelled();
            
            if (ex?.InnerException is SqlException innerSqlException)
                return innerSqlException.IsOperationCancelled();
                
            return false;
        }
    }
}
