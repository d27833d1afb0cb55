// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Data;
using System.Globalization;

namespace Nevermore.Mapping
{
    /// <summary>Turns property values into column values and back.</summary>
    internal static class DatabaseTypeConverter
    {
        public static DbType AsDbType(Type type)
        {
            type = System.Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return DbType.String;
            if (type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(short)) return DbType.Int16;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(double)) return DbType.Double;
            if (type == typeof(DateTime)) return DbType.DateTime2;
            if (type == typeof(DateTimeOffset)) return DbType.DateTimeOffset;
            if (type == typeof(Guid)) return DbType.Guid;
            if (type == typeof(byte[])) return DbType.Binary;
            return DbType.String;
        }

        /// <summary>The value written to a column: enums by name, id sets pipe-delimited, null as DBNull.</summary>
        public static object ToDatabase(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Enum e:
                    return e.ToString();
                case string or byte[]:
                    return value;
                case IEnumerable items:
                    return ToPiped(items);
            }

            var type = value.GetType();
            if (type.IsPrimitive || value is decimal or DateTime or DateTimeOffset or Guid or TimeSpan)
                return value;
            // a small value type (an id type and the like) is stored by its text
            return value.ToString();
        }

        /// <summary>The property value for a column value.</summary>
        public static object FromDatabase(object value, Type targetType)
        {
            if (value == null || value is DBNull)
                return targetType.IsValueType && System.Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;

            var type = System.Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type.IsInstanceOfType(value))
                return value;
            if (value is string list && ItemTypeOf(type) is { } itemType && type != typeof(string))
                return FromPiped(list, type, itemType);
            if (type.IsEnum)
                return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, value);
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(DateTimeOffset) && value is DateTime dt)
                return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
            if (type == typeof(DateTime) && value is DateTimeOffset dto)
                return dto.UtcDateTime;
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString()!);
            if (type == typeof(TimeSpan) && value is string ts)
                return TimeSpan.Parse(ts, CultureInfo.InvariantCulture);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

            // a type made from its text (an id type): a constructor or a static Parse taking a string
            var text = value.ToString();
            var ctor = type.GetConstructor(new[] { typeof(string) });
            if (ctor != null)
                return ctor.Invoke(new object[] { text });
            var parse = type.GetMethod("Parse", new[] { typeof(string) });
            if (parse != null && parse.IsStatic)
                return parse.Invoke(null, new object[] { text });
            throw new InvalidCastException($"The column value '{text}' cannot be read as {type.Name}.");
        }

        /// <summary>A set of ids (a reference collection) is stored pipe-delimited: "|a|b|", or "" when empty.</summary>
        static string ToPiped(IEnumerable items)
        {
            var values = items.Cast<object>().Where(i => i != null).Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)).ToList();
            return values.Count == 0 ? "" : "|" + string.Join("|", values) + "|";
        }

        /// <summary>The item type of a collection type read from a piped column (null for other types).</summary>
        static Type ItemTypeOf(Type type)
        {
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        /// <summary>
        /// Reads "|a|b|" (or "a,b") into the collection type: through its constructor taking the
        /// items, or a list or set when the type is an interface.
        /// </summary>
        static object FromPiped(string text, Type type, Type itemType)
        {
            var items = text.Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0)
                .Select(v => FromDatabase(v, itemType)).ToList();
            var typed = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (var item in items) typed.Add(item);
            if (type.IsArray)
            {
                var array = Array.CreateInstance(itemType, typed.Count);
                typed.CopyTo(array, 0);
                return array;
            }

            if (type.IsInterface)
                return type.IsInstanceOfType(typed) ? typed : Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(itemType), typed);

            var enumerableType = typeof(IEnumerable<>).MakeGenericType(itemType);
            var ctor = type.GetConstructor(new[] { enumerableType });
            if (ctor != null) return ctor.Invoke(new object[] { typed });
            var collection = Activator.CreateInstance(type, true);
            var add = type.GetMethod("Add", new[] { itemType });
            if (add == null) throw new InvalidCastException($"The column value '{text}' cannot be read as {type.Name}.");
            foreach (var item in typed) add.Invoke(collection, new[] { item });
            return collection;
        }

        /// <summary>Whether a parameter value is a list that "IN @name" expands to one parameter each.</summary>
        public static bool IsList(object value) => value is IEnumerable and not string and not byte[];
    }
}
