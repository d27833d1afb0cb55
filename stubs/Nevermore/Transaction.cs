// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Nevermore.Mapping;
using Nevermore.RelatedDocuments;
using Nevermore.Transient;
using Newtonsoft.Json;

namespace Nevermore
{
    /// <summary>Reads and writes documents and runs SQL inside one transaction.</summary>
    public interface IQueryExecutor
    {
        TResult ExecuteScalar<TResult>(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null);
        void ExecuteReader(string query, Action<IDataReader> readerCallback);
        void ExecuteReader(string query, CommandParameterValues args, Action<IDataReader> readerCallback);
        IEnumerable<TRecord> ExecuteReader<TRecord>(string query, CommandParameterValues args, int? commandTimeoutSeconds = null);
        IEnumerable<TRecord> ExecuteReaderWithProjection<TRecord>(string query, CommandParameterValues args, Func<IProjectionMapper, TRecord> projectionMapper, int? commandTimeoutSeconds = null);
        int ExecuteNonQuery(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null);
        ITableSourceQueryBuilder<TRecord> TableQuery<TRecord>() where TRecord : class;
        ITableSourceQueryBuilder<TRecord> Query<TRecord>() where TRecord : class;
        IDeleteQueryBuilder<TRecord> DeleteQuery<TRecord>() where TRecord : class;
        TDocument Load<TDocument>(string id) where TDocument : class;
        TDocument[] Load<TDocument>(IEnumerable<string> ids) where TDocument : class;
        IEnumerable<TDocument> LoadStream<TDocument>(IEnumerable<string> ids) where TDocument : class;
        TDocument LoadRequired<TDocument>(string id) where TDocument : class;
        TDocument[] LoadRequired<TDocument>(IEnumerable<string> ids) where TDocument : class;
        void Insert<TDocument>(TDocument instance) where TDocument : class;
        void Insert<TDocument>(string tableName, TDocument instance) where TDocument : class;
        void Insert<TDocument>(TDocument instance, string customAssignedId) where TDocument : class;
        void Insert<TDocument>(string tableName, TDocument instance, string customAssignedId, string tableHint = null, int? commandTimeoutSeconds = null) where TDocument : class;
        void InsertMany<TDocument>(IReadOnlyCollection<TDocument> instances) where TDocument : class;
        void InsertMany<TDocument>(string tableName, IReadOnlyCollection<TDocument> instances, bool includeDefaultModelColumns = true, string tableHint = null) where TDocument : class;
        void Update<TDocument>(TDocument instance, string tableHint = null, int? commandTimeoutSeconds = null) where TDocument : class;
        void Delete<TDocument>(TDocument instance, int? commandTimeoutSeconds = null) where TDocument : class;
        void DeleteById<TDocument>(string id, int? commandTimeoutSeconds = null) where TDocument : class;
        string AllocateId(Type documentType);
        string AllocateId(string tableName, string idPrefix);
    }

    public interface IRelationalTransaction : IQueryExecutor, IDisposable
    {
        void Commit();
    }

    /// <summary>
    /// One SQL Server connection and transaction. Documents go to their map's table: the id and the
    /// mapped columns in their own columns, the rest as JSON in [JSON].
    /// </summary>
    internal class RelationalTransaction : IRelationalTransaction, IQueryRunner
    {
        readonly RelationalStore store;
        readonly ISqlCommandFactory commandFactory;
        readonly RelationalMappings mappings;
        readonly JsonSerializerSettings jsonSettings;
        readonly IRelatedDocumentStore relatedDocumentStore;
        readonly ObjectInitialisationOptions objectInitialisationOptions;
        readonly KeyAllocator keyAllocator;
        readonly SqlConnection connection;
        readonly SqlTransaction transaction;
        readonly RetryPolicy retryPolicy;
        bool disposed;

        public RelationalTransaction(RelationalStore store, string connectionString, IsolationLevel isolationLevel, RetriableOperation retriableOperation, string name,
            ISqlCommandFactory commandFactory, RelationalMappings mappings, JsonSerializerSettings jsonSettings, IRelatedDocumentStore relatedDocumentStore,
            ObjectInitialisationOptions objectInitialisationOptions, KeyAllocator keyAllocator)
        {
            this.store = store;
            this.commandFactory = commandFactory;
            this.mappings = mappings;
            this.jsonSettings = jsonSettings;
            this.relatedDocumentStore = relatedDocumentStore;
            this.objectInitialisationOptions = objectInitialisationOptions;
            this.keyAllocator = keyAllocator;
            RetriableOperation = retriableOperation;
            Name = name ?? "Unnamed transaction";
            retryPolicy = RetryPolicy.DefaultSqlRetryPolicy();
            connection = new SqlConnection(connectionString);
            try
            {
                connection.OpenWithRetry();
                transaction = connection.BeginTransaction(isolationLevel);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public string Name { get; }
        public RetriableOperation RetriableOperation { get; }

        public void Commit() => transaction.Commit();

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            store.OpenTransactions.TryRemove(this, out _);
            transaction?.Dispose();
            connection.Dispose();
        }

        DocumentMap MapFor(Type type) => mappings.Get(type);

        public string TableNameFor(Type type) => MapFor(type).TableName;

        IDbCommand Command(string sql, CommandParameterValues args, DocumentMap map = null, int? timeout = null)
            => commandFactory.CreateCommand(connection, transaction, sql, args ?? new CommandParameterValues(), map, timeout);

        T Run<T>(RetriableOperation operation, string sql, Func<T> action)
        {
            try
            {
                return (RetriableOperation & operation) != 0 ? retryPolicy.ExecuteAction(action) : action();
            }
            catch (SqlException ex) when (ex.Number is 2627 or 2601)
            {
                throw new UniqueConstraintViolationException(UniqueMessageFor(ex), ex);
            }
            catch (SqlException ex)
            {
                throw new StorageException($"Error while executing SQL command in transaction '{Name}': {ex.Message}{Environment.NewLine}The command being executed was:{Environment.NewLine}{sql}", ex);
            }
        }

        string UniqueMessageFor(SqlException ex)
        {
            foreach (var map in mappings.GetAll())
            foreach (var rule in map.UniqueConstraints)
                if (ex.Message.Contains("'" + rule.ConstraintName + "'", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains(rule.ConstraintName, StringComparison.OrdinalIgnoreCase))
                    return rule.Message;
            return "A document with the same unique values already exists. " + ex.Message;
        }

        public TResult ExecuteScalar<TResult>(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null)
        {
            return Run(RetriableOperation.Select, query, () =>
            {
                using var command = Command(query, args, null, commandTimeoutSeconds);
                var result = command.ExecuteScalar();
                return (TResult)DatabaseTypeConverter.FromDatabase(result, typeof(TResult));
            });
        }

        public void ExecuteReader(string query, Action<IDataReader> readerCallback) => ExecuteReader(query, null, readerCallback);

        public void ExecuteReader(string query, CommandParameterValues args, Action<IDataReader> readerCallback)
        {
            Run(RetriableOperation.Select, query, () =>
            {
                using var command = Command(query, args);
                using var reader = command.ExecuteReader();
                readerCallback(reader);
                return 0;
            });
        }

        public IEnumerable<TRecord> ExecuteReader<TRecord>(string query, CommandParameterValues args, int? commandTimeoutSeconds = null)
            => Read(query, args, commandTimeoutSeconds, reader => ReadRecord<TRecord>(reader, ""));

        public IEnumerable<TRecord> ExecuteReaderWithProjection<TRecord>(string query, CommandParameterValues args, Func<IProjectionMapper, TRecord> projectionMapper, int? commandTimeoutSeconds = null)
            => Read(query, args, commandTimeoutSeconds, reader => projectionMapper(new ProjectionMapper(this, reader)));

        /// <summary>Reads all rows before returning, so the connection is free for the next command.</summary>
        IEnumerable<T> Read<T>(string query, CommandParameterValues args, int? timeout, Func<IDataReader, T> map)
        {
            // Every row is copied into a list and the reader is closed before the result is
            // returned. Nevermore instead yields rows lazily while its reader stays open. As a
            // result, SQL errors here are raised when the method is called, not during
            // enumeration, and a caller that stops early has still paid for the whole result set.
            return Run(RetriableOperation.Select, query, () =>
            {
                var results = new List<T>();
                using var command = Command(query, args, null, timeout);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    results.Add(map(reader));
                return results;
            });
        }

        public int ExecuteNonQuery(string query, CommandParameterValues args = null, int? commandTimeoutSeconds = null)
        {
            return Run(RetriableOperation.Update, query, () =>
            {
                using var command = Command(query, args, null, commandTimeoutSeconds);
                return command.ExecuteNonQuery();
            });
        }

        public ITableSourceQueryBuilder<TRecord> TableQuery<TRecord>() where TRecord : class
            => new QueryBuilder<TRecord>(this, mappings.TryGet(typeof(TRecord), out var map) ? map.TableName : typeof(TRecord).Name);

        public ITableSourceQueryBuilder<TRecord> Query<TRecord>() where TRecord : class => TableQuery<TRecord>();

        public IDeleteQueryBuilder<TRecord> DeleteQuery<TRecord>() where TRecord : class
            => new DeleteQueryBuilder<TRecord>(this, TableNameFor(typeof(TRecord)));

        public TDocument Load<TDocument>(string id) where TDocument : class
            => TableQuery<TDocument>().Where("[Id] = @id").Parameter("id", id).First();

        public TDocument[] Load<TDocument>(IEnumerable<string> ids) where TDocument : class
            => LoadStream<TDocument>(ids).ToArray();

        public IEnumerable<TDocument> LoadStream<TDocument>(IEnumerable<string> ids) where TDocument : class
        {
            var distinct = ids.Where(id => id != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // SQL Server takes about 2100 parameters a command
            foreach (var batch in distinct.Chunk(2000))
            foreach (var document in TableQuery<TDocument>().Where("[Id] IN @ids").Parameter("ids", batch).Stream())
                yield return document;
        }

        public TDocument LoadRequired<TDocument>(string id) where TDocument : class
            => Load<TDocument>(id) ?? throw new ResourceNotFoundException(id);

        public TDocument[] LoadRequired<TDocument>(IEnumerable<string> ids) where TDocument : class
        {
            var wanted = ids.ToList();
            var found = Load<TDocument>(wanted);
            var map = MapFor(typeof(TDocument));
            var foundIds = new HashSet<string>(found.Select(map.GetId), StringComparer.OrdinalIgnoreCase);
            var missing = wanted.Where(id => !foundIds.Contains(id)).ToList();
            if (missing.Count > 0)
                throw new ResourceNotFoundException(missing[0], $"The documents {string.Join(", ", missing)} were not found.");
            return found;
        }

        public void Insert<TDocument>(TDocument instance) where TDocument : class => Insert(null, instance, null);

        public void Insert<TDocument>(string tableName, TDocument instance) where TDocument : class => Insert(tableName, instance, null);

        public void Insert<TDocument>(TDocument instance, string customAssignedId) where TDocument : class => Insert(null, instance, customAssignedId);

        public void Insert<TDocument>(string tableName, TDocument instance, string customAssignedId, string tableHint = null, int? commandTimeoutSeconds = null) where TDocument : class
        {
            var map = MapFor(instance.GetType());
            AssignId(map, instance, customAssignedId, tableName);
            InsertRows(tableName ?? map.TableName, map, new[] { (object)instance }, true, tableHint, commandTimeoutSeconds);
            AfterWrite(map, instance);
        }

        public void InsertMany<TDocument>(IReadOnlyCollection<TDocument> instances) where TDocument : class
            => InsertMany(null, instances);

        public void InsertMany<TDocument>(string tableName, IReadOnlyCollection<TDocument> instances, bool includeDefaultModelColumns = true, string tableHint = null) where TDocument : class
        {
            if (instances.Count == 0) return;
            var map = MapFor(typeof(TDocument));
            foreach (var instance in instances)
                AssignId(map, instance, null, tableName);
            InsertRows(tableName ?? map.TableName, map, instances.Cast<object>().ToList(), includeDefaultModelColumns, tableHint, null);
            foreach (var instance in instances)
                AfterWrite(map, instance);
        }

        void AssignId(DocumentMap map, object instance, string customAssignedId, string tableName)
        {
            if (map.IdColumn == null) return;
            if (!string.IsNullOrEmpty(customAssignedId))
                map.SetId(instance, customAssignedId);
            else if (string.IsNullOrEmpty(map.GetId(instance)) && map.IdColumn.Type == typeof(string))
                map.SetId(instance, map.SingletonId ?? AllocateId(tableName ?? map.TableName, map.IdPrefix));
        }

        void InsertRows(string tableName, DocumentMap map, IReadOnlyList<object> instances, bool includeDefaultModelColumns, string tableHint, int? timeout)
        {
            var columns = map.IndexedColumns.ToList();
            var names = columns.Select(c => c.ColumnName).ToList();
            var withJson = includeDefaultModelColumns && !map.IsProjection;
            if (withJson) names.Add("JSON");
            var args = new CommandParameterValues();
            var rows = new List<string>();
            for (var i = 0; i < instances.Count; i++)
            {
                var prefix = instances.Count == 1 ? "" : $"{i}__";
                foreach (var column in columns)
                    args[prefix + column.ColumnName] = DatabaseTypeConverter.ToDatabase(column.ReaderWriter.Read(instances[i]));
                if (withJson)
                    args[prefix + "JSON"] = JsonConvert.SerializeObject(instances[i], map.Type, jsonSettings);
                rows.Add("(" + string.Join(", ", names.Select(n => "@" + prefix + n)) + ")");
            }

            var hint = string.IsNullOrEmpty(tableHint) ? "" : " " + tableHint;
            var sql = $"INSERT INTO [dbo].[{tableName}]{hint} ({string.Join(", ", names.Select(n => $"[{n}]"))}) VALUES {string.Join(", ", rows)}";
            Run(RetriableOperation.Insert, sql, () =>
            {
                using var command = Command(sql, args, map, timeout);
                return command.ExecuteNonQuery();
            });
        }

        public void Update<TDocument>(TDocument instance, string tableHint = null, int? commandTimeoutSeconds = null) where TDocument : class
        {
            var map = MapFor(instance.GetType());
            var args = new CommandParameterValues();
            var sets = new List<string>();
            foreach (var column in map.Columns)
            {
                args[column.ColumnName] = DatabaseTypeConverter.ToDatabase(column.ReaderWriter.Read(instance));
                sets.Add($"[{column.ColumnName}] = @{column.ColumnName}");
            }

            if (!map.IsProjection)
            {
                args["JSON"] = JsonConvert.SerializeObject(instance, map.Type, jsonSettings);
                sets.Add("[JSON] = @JSON");
            }

            args["Id"] = map.GetId(instance);
            var hint = string.IsNullOrEmpty(tableHint) ? "" : " " + tableHint;
            var sql = $"UPDATE [dbo].[{map.TableName}]{hint} SET {string.Join(", ", sets)} WHERE [Id] = @Id";
            Run(RetriableOperation.Update, sql, () =>
            {
                using var command = Command(sql, args, map, commandTimeoutSeconds);
                return command.ExecuteNonQuery();
            });
            AfterWrite(map, instance);
        }

        public void Delete<TDocument>(TDocument instance, int? commandTimeoutSeconds = null) where TDocument : class
        {
            var map = MapFor(instance.GetType());
            DeleteRow(map, map.GetId(instance), commandTimeoutSeconds);
        }

        public void DeleteById<TDocument>(string id, int? commandTimeoutSeconds = null) where TDocument : class
            => DeleteRow(MapFor(typeof(TDocument)), id, commandTimeoutSeconds);

        void DeleteRow(DocumentMap map, string id, int? timeout)
        {
            var args = new CommandParameterValues { ["Id"] = id };
            var sql = $"DELETE FROM [dbo].[{map.TableName}] WHERE [Id] = @Id";
            foreach (var related in map.RelatedDocumentsMappings.Select(r => r.TableName).Distinct())
                sql += $"; DELETE FROM [dbo].[{related}] WHERE [Id] = @Id AND [Table] = @Table";
            args["Table"] = map.TableName;
            Run(RetriableOperation.Delete, sql, () =>
            {
                using var command = Command(sql, args, map, timeout);
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>Rewrites the related-document rows of a written document.</summary>
        void AfterWrite(DocumentMap map, object instance)
        {
            var id = map.GetId(instance);
            foreach (var related in map.RelatedDocumentsMappings)
            {
                var args = new CommandParameterValues { ["Id"] = id, ["Table"] = map.TableName };
                var sql = $"DELETE FROM [dbo].[{related.TableName}] WHERE [Id] = @Id AND [Table] = @Table";
                var i = 0;
                var rows = new List<string>();
                foreach (var (relatedId, relatedTable) in RelatedValues(related.ReaderWriter.Read(instance)))
                {
                    args[$"rid{i}"] = relatedId;
                    args[$"rtable{i}"] = relatedTable;
                    rows.Add($"(@Id, @Table, @rid{i}, @rtable{i})");
                    i++;
                }

                if (rows.Count > 0)
                    sql += $"; INSERT INTO [dbo].[{related.TableName}] ([Id], [Table], [RelatedDocumentId], [RelatedDocumentTable]) VALUES {string.Join(", ", rows)}";
                Run(RetriableOperation.Insert, sql, () =>
                {
                    using var command = Command(sql, args);
                    return command.ExecuteNonQuery();
                });
            }

            if (relatedDocumentStore != null && instance is Octopus.Data.Model.IId)
                PopulateRelatedDocuments(instance);
        }

        void PopulateRelatedDocuments(object instance)
        {
            var method = typeof(IRelatedDocumentStore).GetMethod(nameof(IRelatedDocumentStore.PopulateRelatedDocuments))!.MakeGenericMethod(instance.GetType());
            try
            {
                method.Invoke(relatedDocumentStore, new[] { this, instance });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>Related ids come as (id, type) tuples; the type names the related table.</summary>
        IEnumerable<(string id, string table)> RelatedValues(object value)
        {
            if (value is not System.Collections.IEnumerable items) yield break;
            foreach (var item in items)
            {
                if (item is ITuple { Length: 2 } tuple)
                {
                    var relatedId = tuple[0]?.ToString();
                    var table = tuple[1] is Type type ? (mappings.TryGet(type, out var m) ? m.TableName : type.Name) : tuple[1]?.ToString();
                    if (relatedId != null) yield return (relatedId, table);
                }
                else if (item != null)
                {
                    yield return (item.ToString(), null);
                }
            }
        }

        public string AllocateId(Type documentType)
        {
            var map = MapFor(documentType);
            return AllocateId(map.TableName, map.IdPrefix);
        }

        public string AllocateId(string tableName, string idPrefix) => $"{idPrefix}-{keyAllocator.NextId(tableName)}";

        /// <summary>One record of a row: a mapped document from its JSON and columns, a plain value, or a type filled by column names.</summary>
        internal TRecord ReadRecord<TRecord>(IDataRecord reader, string prefix) => (TRecord)ReadRecord(typeof(TRecord), reader, prefix);

        object ReadRecord(Type type, IDataRecord reader, string prefix)
        {
            var columns = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => i, StringComparer.OrdinalIgnoreCase);
            int? Ordinal(string name)
            {
                foreach (var candidate in string.IsNullOrEmpty(prefix) ? new[] { name } : new[] { prefix + name, prefix + "." + name, prefix + "_" + name })
                    if (columns.TryGetValue(candidate, out var i)) return i;
                return null;
            }

            if (type == typeof(string) || type.IsPrimitive || type.IsEnum || Nullable.GetUnderlyingType(type) != null || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid))
                return DatabaseTypeConverter.FromDatabase(reader.GetValue(0), type);

            object instance = null;
            if (mappings.TryGet(type, out var map))
            {
                var json = Ordinal("JSON");
                if (json != null && !reader.IsDBNull(json.Value))
                {
                    instance = JsonConvert.DeserializeObject(reader.GetString(json.Value), type, jsonSettings);
                    if (instance != null && !type.IsInstanceOfType(instance)) instance = null;
                }

                instance ??= CreateInstance(type);
                foreach (var column in map.IndexedColumns)
                {
                    var ordinal = Ordinal(column.ColumnName);
                    if (ordinal != null)
                        column.ReaderWriter.Write(instance, DatabaseTypeConverter.FromDatabase(reader.GetValue(ordinal.Value), column.Type));
                }

                return instance;
            }

            instance = CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ordinal = Ordinal(property.Name);
                if (ordinal != null && property.GetIndexParameters().Length == 0)
                    new PropertyReaderWriter(property).Write(instance, DatabaseTypeConverter.FromDatabase(reader.GetValue(ordinal.Value), property.PropertyType));
            }

            return instance;
        }

        object CreateInstance(Type type)
        {
            var nonPublic = (objectInitialisationOptions & ObjectInitialisationOptions.UseNonPublicConstructors) != 0;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | (nonPublic ? BindingFlags.NonPublic : 0), null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        class ProjectionMapper : IProjectionMapper
        {
            readonly RelationalTransaction transaction;
            readonly IDataReader reader;

            public ProjectionMapper(RelationalTransaction transaction, IDataReader reader)
            {
                this.transaction = transaction;
                this.reader = reader;
            }

            public TResult Map<TResult>(string prefix) => transaction.ReadRecord<TResult>(reader, prefix);

            public void Read(Action<IDataReader> callback) => callback(reader);

            public TColumn Read<TColumn>(Func<IDataReader, TColumn> callback) => callback(reader);
        }
    }
}
