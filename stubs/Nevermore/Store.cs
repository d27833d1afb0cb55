// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using Nevermore.Mapping;
using Nevermore.RelatedDocuments;
using Nevermore.Transient;
using Newtonsoft.Json;

namespace Nevermore
{
    /// <summary>Which kinds of command a transaction may retry after a transient SQL fault.</summary>
    [Flags]
    public enum RetriableOperation
    {
        None = 0,
        Select = 1,
        Read = Select,
        Insert = 2,
        Create = Insert,
        Update = 4,
        Delete = 8,
        Transaction = 16,
        LoadConsistent = 32,
        Multi = 64,
        Low = 128,
        Throttled = 256,
        Pessimistic = 512,
        All = Select | Insert | Update | Delete | Transaction
    }

    /// <summary>How documents without a public parameterless constructor are made on reading.</summary>
    [Flags]
    public enum ObjectInitialisationOptions
    {
        None = 0,
        UseNonPublicConstructors = 1
    }

    /// <summary>
    /// Named values of a SQL command. A list value is expanded: "IN @ids" becomes
    /// "IN (@ids_1, @ids_2, ...)" with one parameter each.
    /// </summary>
    public class CommandParameterValues : Dictionary<string, object>
    {
        public CommandParameterValues() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public CommandParameterValues(params CommandParameterValues[] others) : this()
        {
            foreach (var other in others)
                AddRange(other);
        }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public void AddRange(CommandParameterValues other)
        {
            if (other == null) return;
            foreach (var pair in other)
                this[pair.Key] = pair.Value;
        }

        /// <summary>Adds the parameters to a command, expanding lists in its text.</summary>
        public virtual void ContributeTo(IDbCommand command)
        {
            command.CommandType = CommandType;
            foreach (var pair in this)
            {
                var name = pair.Key.TrimStart('@');
                if (DatabaseTypeConverter.IsList(pair.Value))
                {
                    var names = new List<string>();
                    var i = 1;
                    foreach (var item in (System.Collections.IEnumerable)pair.Value)
                    {
                        var itemName = $"{name}_{i++}";
                        names.Add("@" + itemName);
                        AddParameter(command, itemName, item);
                    }

                    // an empty list matches nothing
                    var replacement = names.Count == 0 ? "(SELECT 1 WHERE 1 = 0)" : "(" + string.Join(", ", names) + ")";
                    command.CommandText = System.Text.RegularExpressions.Regex.Replace(command.CommandText,
                        "@" + System.Text.RegularExpressions.Regex.Escape(name) + @"(?![\w@#$])",
                        _ => replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                else
                {
                    AddParameter(command, name, pair.Value);
                }
            }
        }

        static void AddParameter(IDbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = DatabaseTypeConverter.ToDatabase(value);
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>Makes the commands a transaction runs.</summary>
    public interface ISqlCommandFactory
    {
        IDbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction, string statement, CommandParameterValues args, DocumentMap mapping = null, int? commandTimeoutSeconds = null);
    }

    public class SqlCommandFactory : ISqlCommandFactory
    {
        public static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(60);

        public IDbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction, string statement, CommandParameterValues args, DocumentMap mapping = null, int? commandTimeoutSeconds = null)
        {
            var command = connection.CreateCommand();
            try
            {
                command.CommandText = statement;
                command.Transaction = transaction;
                command.CommandTimeout = commandTimeoutSeconds ?? (int)DefaultCommandTimeout.TotalSeconds;
                args?.ContributeTo(command);
                return command;
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }
    }

    /// <summary>Reads the columns of a row that several documents share (see ExecuteReaderWithProjection).</summary>
    public interface IProjectionMapper
    {
        TResult Map<TResult>(string prefix);
        void Read(Action<IDataReader> callback);
        TColumn Read<TColumn>(Func<IDataReader, TColumn> callback);
    }

    public interface IRelationalStore
    {
        string ConnectionString { get; }
        int MaxPoolSize { get; }
        DocumentMap GetMappingFor(Type type);
        DocumentMap GetMappingFor<T>();
        void WriteCurrentTransactions(StringBuilder sb);
        IRelationalTransaction BeginTransaction(RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select, string name = null);
        IRelationalTransaction BeginTransaction(IsolationLevel isolationLevel, RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select, string name = null);
    }

    /// <summary>Opens transactions on SQL Server, each on its own connection.</summary>
    public class RelationalStore : IRelationalStore
    {
        readonly Func<string> connectionString;
        readonly string applicationName;
        readonly ISqlCommandFactory sqlCommandFactory;
        readonly RelationalMappings mappings;
        readonly JsonSerializerSettings jsonSettings;
        readonly IRelatedDocumentStore relatedDocumentStore;
        readonly int keyBlockSize;
        readonly ObjectInitialisationOptions objectInitialisationOptions;
        readonly KeyAllocator keyAllocator;
        internal readonly ConcurrentDictionary<RelationalTransaction, DateTime> OpenTransactions = new();

        public RelationalStore(Func<string> connectionString, string applicationName, ISqlCommandFactory sqlCommandFactory,
            RelationalMappings mappings, JsonSerializerSettings jsonSettings, IRelatedDocumentStore relatedDocumentStore,
            int keyBlockSize = 20, ObjectInitialisationOptions objectInitialisationOptions = ObjectInitialisationOptions.None)
        {
            this.connectionString = connectionString;
            this.applicationName = applicationName;
            this.sqlCommandFactory = sqlCommandFactory ?? new SqlCommandFactory();
            this.mappings = mappings;
            this.jsonSettings = jsonSettings ?? new JsonSerializerSettings();
            this.relatedDocumentStore = relatedDocumentStore;
            this.keyBlockSize = keyBlockSize;
            this.objectInitialisationOptions = objectInitialisationOptions;
            keyAllocator = new KeyAllocator(this, keyBlockSize);
        }

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder(connectionString());
                if (!string.IsNullOrEmpty(applicationName))
                    builder.ApplicationName = applicationName;
                return builder.ToString();
            }
        }

        public int MaxPoolSize => new SqlConnectionStringBuilder(connectionString()).MaxPoolSize;

        public DocumentMap GetMappingFor(Type type) => mappings.Get(type);

        public DocumentMap GetMappingFor<T>() => mappings.Get(typeof(T));

        public void WriteCurrentTransactions(StringBuilder sb)
        {
            foreach (var pair in OpenTransactions.OrderBy(p => p.Value))
                sb.AppendLine($"{pair.Key.Name} ({pair.Key.RetriableOperation}), open since {pair.Value:O}");
        }

        public IRelationalTransaction BeginTransaction(RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select, string name = null)
            => BeginTransaction(IsolationLevel.ReadCommitted, retriableOperation, name);

        public IRelationalTransaction BeginTransaction(IsolationLevel isolationLevel, RetriableOperation retriableOperation = RetriableOperation.Delete | RetriableOperation.Select, string name = null)
        {
            var transaction = new RelationalTransaction(this, ConnectionString, isolationLevel, retriableOperation, name,
                sqlCommandFactory, mappings, jsonSettings, relatedDocumentStore, objectInitialisationOptions, keyAllocator);
            OpenTransactions[transaction] = DateTime.UtcNow;
            return transaction;
        }
    }

    /// <summary>
    /// Hands out ids in blocks per table: the block comes from the database's GetNextKeyBlock procedure,
    /// which returns the last key of the newly reserved block.
    /// </summary>
    internal class KeyAllocator
    {
        readonly RelationalStore store;
        readonly int blockSize;
        readonly Dictionary<string, (long next, long max)> blocks = new(StringComparer.OrdinalIgnoreCase);

        public KeyAllocator(RelationalStore store, int blockSize)
        {
            this.store = store;
            this.blockSize = Math.Max(1, blockSize);
        }

        public long NextId(string tableName)
        {
            lock (blocks)
            {
                if (!blocks.TryGetValue(tableName, out var block) || block.next > block.max)
                {
                    var max = ReserveBlock(tableName);
                    block = (max - blockSize + 1, max);
                }

                var id = block.next;
                blocks[tableName] = (block.next + 1, block.max);
                return id;
            }
        }

        long ReserveBlock(string tableName)
        {
            // its own connection and transaction, so that a rolled-back caller never hands out a key twice
            using var connection = new SqlConnection(store.ConnectionString);
            connection.OpenWithRetry();
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "GetNextKeyBlock";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("collectionName", tableName);
            command.Parameters.AddWithValue("blockSize", blockSize);
            var result = command.ExecuteScalarWithRetry();
            transaction.Commit();
            return Convert.ToInt64(result);
        }
    }

    public class ResourceNotFoundException : Exception
    {
        /// <summary>A missing resource with no id to name (the lookup had nothing to go on).</summary>
        public ResourceNotFoundException() : base("The resource was not found.")
        {
        }

        public ResourceNotFoundException(string id) : base($"The document '{id}' was not found.")
        {
            Id = id;
        }

        public ResourceNotFoundException(string id, string message) : base(message)
        {
            Id = id;
        }

        public string? Id { get; }
    }

    public class UniqueConstraintViolationException : Exception
    {
        public UniqueConstraintViolationException(string message) : base(message)
        {
        }

        public UniqueConstraintViolationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>A command failed; the message carries the SQL that ran.</summary>
    public class StorageException : Exception
    {
        public StorageException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
