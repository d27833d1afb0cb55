// Stand-in for the Octopus.TinyTypes library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;

namespace Octopus.TinyTypes;

/// <summary>
/// A value of one underlying type given a name of its own (a project id, a space id), so that the
/// compiler tells one kind of id from another. Two tiny types are equal when they are of the same
/// type and hold equal values.
/// </summary>
public abstract class TinyType<T> : IEquatable<TinyType<T>>, IComparable where T : notnull
{
    protected TinyType(T value)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        Value = value;
    }

    public T Value { get; }

    /// <summary>Makes a <typeparamref name="TTinyType"/> from its value through its one-argument constructor, public or not.</summary>
    public static TTinyType Create<TTinyType>(T value) where TTinyType : TinyType<T>
        => (TTinyType)Create(typeof(TTinyType), value);

    public static object Create(Type tinyType, T value)
    {
        var constructor = tinyType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(T) }, null)
                          ?? throw new InvalidOperationException($"{tinyType.Name} has no constructor that takes one {typeof(T).Name}");
        try
        {
            return constructor.Invoke(new object[] { value });
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    protected virtual IEqualityComparer<T> Comparer => EqualityComparer<T>.Default;

    public bool Equals(TinyType<T>? other)
        => other is not null && other.GetType() == GetType() && Comparer.Equals(Value, other.Value);

    public override bool Equals(object? obj) => obj is TinyType<T> other && Equals(other);

    /// <summary>Orders by the held values; a missing value comes first.</summary>
    public int CompareTo(TinyType<T>? other) => other is null ? 1 : Comparer<T>.Default.Compare(Value, other.Value);

    /// <summary>The same order for callers that compare untyped (validation rules such as GreaterThan).</summary>
    public int CompareTo(object? obj) => obj is null or TinyType<T> ? CompareTo(obj as TinyType<T>) : throw new ArgumentException($"{obj.GetType().Name} is not a {GetType().Name}", nameof(obj));

    public override int GetHashCode() => Comparer.GetHashCode(Value);

    public override string ToString() => Value.ToString() ?? string.Empty;

    public static bool operator ==(TinyType<T>? left, TinyType<T>? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(TinyType<T>? left, TinyType<T>? right) => !(left == right);
}

/// <summary>A string tiny type whose values compare without regard to case.</summary>
public abstract class CaseInsensitiveStringTinyType : TinyType<string>
{
    protected CaseInsensitiveStringTinyType(string value) : base(value)
    {
    }

    protected override IEqualityComparer<string> Comparer => StringComparer.OrdinalIgnoreCase;

    /// <summary>Orders by value without regard to case; null sorts first.</summary>
    public int CompareTo(CaseInsensitiveStringTinyType? other)
        => other is null ? 1 : StringComparer.OrdinalIgnoreCase.Compare(Value, other.Value);
}

/// <summary>A string tiny type whose values compare case by case.</summary>
public abstract class CaseSensitiveStringTinyType : TinyType<string>
{
    protected CaseSensitiveStringTinyType(string value) : base(value)
    {
    }

    protected override IEqualityComparer<string> Comparer => StringComparer.Ordinal;
}

/// <summary>A tiny type over a Guid.</summary>
public abstract class GuidTinyType : TinyType<Guid>
{
    protected GuidTinyType(Guid value) : base(value)
    {
    }
}

/// <summary>A tiny type over an int.</summary>
public abstract class IntTinyType : TinyType<int>
{
    protected IntTinyType(int value) : base(value)
    {
    }
}

/// <summary>
/// A document id of the form prefix + number ("Projects-12"), kept exactly as given and compared
/// without regard to case.
/// </summary>
public abstract class PrefixedNumericStringTinyType : CaseInsensitiveStringTinyType
{
    protected PrefixedNumericStringTinyType(string value, string prefix) : base(value)
    {
        Prefix = prefix;
    }

    protected PrefixedNumericStringTinyType(long value, string prefix) : this(prefix + value.ToString(System.Globalization.CultureInfo.InvariantCulture), prefix)
    {
    }

    public string Prefix { get; }

    /// <summary>The number after the prefix, or the default when the value carries no valid number there.</summary>
    protected long GetNumericValueOrInvalid(long defaultValue)
        => Value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
           && long.TryParse(Value.AsSpan(Prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : defaultValue;
}

/// <summary>Marks a tiny type that is the id of a document; its text is the id as written.</summary>
public interface IIdTinyType
{
    string Value { get; }
}

/// <summary>Marks a tiny type that holds either a document's id or its name, as written.</summary>
public interface IIdOrNameTinyType
{
    string Value { get; }
}
