/*
 * Runs SQL commands for upgrade scripts. Each call takes a new command from the factory, sets its
 * text, optional type and parameters, executes it, and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Octopus.Core.Initialization
{
    class DbCommandExecutor : IDbCommandExecutor
    {
        /// <summary>
        /// Called once per operation, and each command it returns is disposed by this class.
        /// </summary>
        readonly Func<IDbCommand> commandFactory;

        public DbCommandExecutor(Func<IDbCommand> commandFactory)
        {
            this.commandFactory = commandFactory;
        }

        public int ExecuteNonQuery(string commandText, IDictionary<string, object> commandParameters = null, CommandType? commandType = null)
        {
            using (var command = commandFactory())
            {
                SetCommandTextAndParameters(command, commandText, commandParameters, commandType);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The reader is open only during readerAction, so the callback must not keep it.
        /// </summary>
        public void ExecuteReader(string commandText, Action<IDataReader> readerAction, IDictionary<string, object> commandParameters = null, CommandType? commandType = null)
        {
            using (var command = commandFactory())
            {
                SetCommandTextAndParameters(command, commandText, commandParameters, commandType);
                using (var reader = command.ExecuteReader())
                {
                    readerAction(reader);
                }
            }
        }

        /// <summary>
        /// Calls recordAction once per row, passing the same reader each time. Callers must copy
        /// values out instead of keeping the record.
        /// </summary>
        public void ExecuteReader(string commandText, Action<IDataRecord> recordAction, IDictionary<string, object> commandParameters = null)
        {
            ExecuteReader(commandText, (IDataReader reader) =>
            {
                while (reader.Read())
                {
                    recordAction(reader);
                }
            }, commandParameters);
        }

        /// <summary>
        /// This is an iterator, so no command runs until enumeration starts. The command and reader
        /// stay open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<T> Stream<T>(string commandText, Func<IDataRecord, T> convert, IDictionary<string, object> commandParameters = null)
        {
            using (var command = commandFactory())
            {
                SetCommandTextAndParameters(command, commandText, commandParameters);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return convert(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Casts the raw scalar straight to T. The provider's value type must match T, and a
        /// database null comes back as DBNull, not as null.
        /// </summary>
        public T ExecuteScalar<T>(string commandText, IDictionary<string, object> commandParameters = null)
        {
            using (var command = commandFactory())
            {
                SetCommandTextAndParameters(command, commandText, commandParameters);
                return (T)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Also used by Stream, ExecuteScalar and the per-row ExecuteReader overload. These never
        /// pass a command type, so the command keeps its default.
        /// </summary>
        static void SetCommandTextAndParameters(IDbCommand command, string commandText, IDictionary<string, object> commandParameters, CommandType? commandType = null)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            command.CommandText = commandText;
            if (commandType != null)
            {
                command.CommandType = commandType.Value;
            }

            if (commandParameters != null)
            {
                foreach (var commandParameter in commandParameters)
                {
                    // A null value becomes DBNull.Value. Parameters are always SqlParameter, which
                    // ties this class to SQL Server commands.
                    command.Parameters.Add(new SqlParameter(commandParameter.Key, commandParameter.Value ?? DBNull.Value));
                }
            }
        }
    }
}
