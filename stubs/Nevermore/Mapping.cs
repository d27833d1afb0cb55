// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nevermore.Mapping
{
    /// <summary>Reads and writes one property of a document.</summary>
    public interface IPropertyReaderWriter<TCast>
    {
        TCast Read(object target);
        void Write(object target, TCast value);
    }

    /// <summary>Reads and writes a property through reflection, also a non-public setter.</summary>
    public class PropertyReaderWriter : IPropertyReaderWriter<object>
    {
        readonly PropertyInfo property;

        public PropertyReaderWriter(PropertyInfo property)
        {
            this.property = property;
        }

        public object Read(object target) => property.GetValue(target);

        public void Write(object target, object value)
        {
            var setter = property.GetSetMethod(true);
            if (setter != null)
            {
                setter.Invoke(target, new[] { value });
                return;
            }

            // a get-only auto property keeps its value in a compiler-made field
            var field = property.DeclaringType?.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            field?.SetValue(target, value);
        }
    }

    /// <summary>Wraps another reader/writer; subclasses change the value on the way in or out.</summary>
    public class PropertyReaderWriterDecorator : IPropertyReaderWriter<object>
    {
        readonly IPropertyReaderWriter<object> original;

        public PropertyReaderWriterDecorator(IPropertyReaderWriter<object> original)
        {
            this.original = original;
        }

        public virtual object Read(object target) => original.Read(target);

        public virtual void Write(object target, object value) => original.Write(target, value);
    }

    /// <summary>One column of a document's table, bound to one property.</summary>
    public class ColumnMapping
    {
        public ColumnMapping(string columnName, Type type, IPropertyReaderWriter<object> readerWriter, PropertyInfo property = null)
        {
            ColumnName = columnName;
            Type = type;
            ReaderWriter = readerWriter;
            Property = property;
            DbType = DatabaseTypeConverter.AsDbType(type);
            MaxLength = DbType == DbType.String ? 200 : 0;
        }

        public string ColumnName { get; }
        public Type Type { get; }
        public PropertyInfo Property { get; }
        public DbType DbType { get; set; }
        public int MaxLength { get; set; }
        public bool IsNullable { get; set; }
        public IPropertyReaderWriter<object> ReaderWriter { get; set; }

        public ColumnMapping Nullable()
        {
            IsNullable = true;
            return this;
        }

        public ColumnMapping WithMaxLength(int max)
        {
            MaxLength = max;
            return this;
        }
    }

    /// <summary>A unique index of a table, with the message shown when an insert or update breaks it.</summary>
    public class UniqueRule
    {
        public UniqueRule(string constraintName, string[] columns, string message)
        {
            ConstraintName = constraintName;
            Columns = columns;
            Message = message;
        }

        public string ConstraintName { get; }
        public string[] Columns { get; }
        public string Message { get; }
    }

    /// <summary>Rows of (Id, Table, RelatedDocumentId, RelatedDocumentTable) written for a document.</summary>
    public class RelatedDocumentsMapping
    {
        public RelatedDocumentsMapping(IPropertyReaderWriter<object> readerWriter, string tableName)
        {
            ReaderWriter = readerWriter;
            TableName = tableName;
        }

        public IPropertyReaderWriter<object> ReaderWriter { get; }
        public string TableName { get; }
    }

    /// <summary>
    /// How a document type is stored: its table, id column and prefix, the columns kept beside the
    /// JSON, unique rules and related-document rows.
    /// </summary>
    public abstract class DocumentMap
    {
        string tableName;
        string idPrefix;

        protected DocumentMap(Type type)
        {
            Type = type;
            Columns = new List<ColumnMapping>();
            UniqueConstraints = new List<UniqueRule>();
            RelatedDocumentsMappings = new List<RelatedDocumentsMapping>();
            var idProperty = type.GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (idProperty != null)
            {
                IdColumn = new ColumnMapping("Id", idProperty.PropertyType, new PropertyReaderWriter(idProperty), idProperty) { MaxLength = 50 };
            }
        }

        public Type Type { get; }

        /// <summary>The table; the type's name unless a map sets another.</summary>
        public string TableName
        {
            get => tableName ?? Type.Name;
            set => tableName = value;
        }

        /// <summary>Prefix of allocated ids ("Projects-1"); the table name plus "s" unless set.</summary>
        public string IdPrefix
        {
            get => idPrefix ?? TableName + "s";
            set => idPrefix = value;
        }

        /// <summary>A fixed id for a document type that has one row only.</summary>
        public string SingletonId { get; set; }

        /// <summary>A projection is read from query results only: it has no JSON and is never written.</summary>
        public bool IsProjection { get; set; }

        public ColumnMapping IdColumn { get; protected set; }
        public List<ColumnMapping> Columns { get; }
        public List<UniqueRule> UniqueConstraints { get; }
        public List<RelatedDocumentsMapping> RelatedDocumentsMappings { get; }

        /// <summary>The id of a document of this map, read through the id column.</summary>
        public string GetId(object instance) => IdColumn?.ReaderWriter.Read(instance)?.ToString();

        public void SetId(object instance, string id)
        {
            if (IdColumn == null) return;
            object value = id;
            if (IdColumn.Type != typeof(string) && id != null)
                value = DatabaseTypeConverter.FromDatabase(id, IdColumn.Type);
            IdColumn.ReaderWriter.Write(instance, value);
        }

        /// <summary>Every column stored beside the JSON, id first.</summary>
        public IEnumerable<ColumnMapping> IndexedColumns => IdColumn == null ? Columns : new[] { IdColumn }.Concat(Columns);
    }

    public abstract class DocumentMap<TDocument> : DocumentMap
    {
        protected DocumentMap() : base(typeof(TDocument))
        {
        }

        protected ColumnMapping Column<TProperty>(Expression<Func<TDocument, TProperty>> property)
        {
            var info = GetPropertyInfo(property);
            var column = new ColumnMapping(info.Name, info.PropertyType, new PropertyReaderWriter(info), info);
            if (!info.PropertyType.IsValueType || System.Nullable.GetUnderlyingType(info.PropertyType) != null)
                column.IsNullable = System.Nullable.GetUnderlyingType(info.PropertyType) != null;
            Columns.Add(column);
            return column;
        }

        protected ColumnMapping Column<TProperty>(Expression<Func<TDocument, TProperty>> property, Action<ColumnMapping> configure)
        {
            var column = Column(property);
            configure(column);
            return column;
        }

        protected void Unique(string constraintName, string columnName, string errorMessage)
        {
            Unique(constraintName, new[] { columnName }, errorMessage);
        }

        protected void Unique(string constraintName, string[] columnNames, string errorMessage)
        {
            UniqueConstraints.Add(new UniqueRule(constraintName, columnNames, errorMessage));
        }

        protected void RelatedDocuments<TProperty>(Expression<Func<TDocument, TProperty>> property, string tableName)
        {
            var info = GetPropertyInfo(property);
            RelatedDocumentsMappings.Add(new RelatedDocumentsMapping(new PropertyReaderWriter(info), tableName));
        }

        static PropertyInfo GetPropertyInfo<TProperty>(Expression<Func<TDocument, TProperty>> property)
        {
            var body = property.Body;
            if (body is UnaryExpression unary)
                body = unary.Operand;
            if (body is MemberExpression { Member: PropertyInfo info })
                return typeof(TDocument).GetProperty(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? info;
            throw new ArgumentException($"The expression {property} does not name a property of {typeof(TDocument).Name}.", nameof(property));
        }
    }

    /// <summary>The installed document maps, found by document type (or a base type of it).</summary>
    public class RelationalMappings
    {
        readonly Dictionary<Type, DocumentMap> mappings = new();
        readonly object sync = new();

        public void Install(IEnumerable<DocumentMap> documentMaps)
        {
            lock (sync)
            {
                foreach (var map in documentMaps)
                {
                    if (map == null) continue;
                    mappings[map.Type] = map;
                }
            }
        }

        public IEnumerable<DocumentMap> GetAll()
        {
            lock (sync) return mappings.Values.ToList();
        }

        public bool TryGet(Type type, out DocumentMap map)
        {
            lock (sync)
            {
                for (var t = type; t != null; t = t.BaseType)
                {
                    if (mappings.TryGetValue(t, out map))
                        return true;
                }
            }

            map = null;
            return false;
        }

        public DocumentMap Get(Type type)
        {
            if (TryGet(type, out var map))
                return map;
            throw new KeyNotFoundException($"A mapping for the type '{type.Name}' has not been defined.");
        }
    }

    /// <summary>
    /// Leaves out of the JSON every property that a document map stores in its own column, so a
    /// value is kept once; the column is the truth on reading.
    /// </summary>
    public class RelationalJsonContractResolver : DefaultContractResolver
    {
        readonly RelationalMappings mappings;

        public RelationalJsonContractResolver(RelationalMappings mappings)
        {
            this.mappings = mappings;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (mappings != null && member.DeclaringType != null && mappings.TryGet(member.ReflectedType ?? member.DeclaringType, out var map) && !map.IsProjection)
            {
                if (map.IndexedColumns.Any(c => c.Property != null && c.Property.Name == member.Name))
                    property.Ignored = true;
            }

            // properties with a non-public setter are still written back when read
            if (!property.Writable && member is PropertyInfo info && info.GetSetMethod(true) != null)
                property.Writable = true;
            return property;
        }
    }
}
