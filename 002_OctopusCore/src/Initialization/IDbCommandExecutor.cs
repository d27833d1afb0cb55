/*
 * Contract for running SQL text. Non-queries return an int; readers are handed to a callback
 * either whole or one record at a time; Stream yields one converted value per record; scalars come
 * back typed. Parameters are a name-to-value map and are optional everywhere.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Octopus.Core.Initialization
{
    public interface IDbCommandExecutor
    {
        int ExecuteNonQuery(string commandText, IDictionary<string, object> commandParameters = null, CommandType? commandType = null);
        void ExecuteReader(string commandText, Action<IDataReader> readerAction, IDictionary<string, object> commandParameters = null, CommandType? commandType = null);
        void ExecuteReader(string commandText, Action<IDataRecord> recordAction, IDictionary<string, object> commandParameters = null);
        IEnumerable<T> Stream<T>(string commandText, Func<IDataRecord, T> convert, IDictionary<string, object> commandParameters = null);
        T ExecuteScalar<T>(string commandText, IDictionary<string, object> commandParameters = null);
    }
}
