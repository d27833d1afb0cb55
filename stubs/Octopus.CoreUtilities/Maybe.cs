// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities;

/// <summary>
/// A value that may be missing: either Some (holding a value, which may itself be an empty string) or
/// None. Reading <see cref="Value"/> of a None throws.
/// </summary>
public sealed class Maybe<T> : IEquatable<Maybe<T>>
{
    readonly T value;
    readonly bool hasValue;

    Maybe(T value, bool hasValue)
    {
        this.value = value;
        this.hasValue = hasValue;
    }

    public static Maybe<T> None { get; } = new(default!, false);

    public static Maybe<T> Some(T value) => new(value, true);

    internal bool HasValue => hasValue;

    public T Value => hasValue ? value : throw new InvalidOperationException($"There is no value: this Maybe<{typeof(T).Name}> is None");

    public bool Equals(Maybe<T>? other)
        => other is not null && hasValue == other.hasValue && (!hasValue || EqualityComparer<T>.Default.Equals(value, other.value));

    public override bool Equals(object? obj) => obj is Maybe<T> other && Equals(other);

    public override int GetHashCode() => hasValue ? EqualityComparer<T>.Default.GetHashCode(value!) : 0;

    public override string ToString() => hasValue ? $"Some({value})" : "None";
}

public static class MaybeExtensionMethods
{
    /// <summary>True when a value is held.</summary>
    public static bool Some<T>(this Maybe<T> maybe) => maybe.HasValue;

    /// <summary>True when no value is held.</summary>
    public static bool None<T>(this Maybe<T> maybe) => !maybe.HasValue;

    /// <summary>Wraps the value as Some, even when it is null; name the type argument to wrap it as a base type.</summary>
    public static Maybe<T> AsSome<T>(this T value) => Maybe<T>.Some(value);

    public static Maybe<T> ToSome<T>(this T value) => Maybe<T>.Some(value);

    /// <summary>Some for a non-null value, None for null.</summary>
    public static Maybe<T> ToMaybe<T>(this T? value) where T : class
        => value is null ? Maybe<T>.None : Maybe<T>.Some(value);

    public static Maybe<TResult> Select<T, TResult>(this Maybe<T> maybe, Func<T, TResult> selector)
        => maybe.Some() ? Maybe<TResult>.Some(selector(maybe.Value)) : Maybe<TResult>.None;

    /// <summary>The selector applied to the value when there is one, otherwise <paramref name="whenNone"/>.</summary>
    public static TResult SelectValueOr<T, TResult>(this Maybe<T> maybe, Func<T, TResult> selector, TResult whenNone)
        => maybe.Some() ? selector(maybe.Value) : whenNone;

    public static TResult? SelectValueOrDefault<T, TResult>(this Maybe<T> maybe, Func<T, TResult> selector)
        => maybe.Some() ? selector(maybe.Value) : default;
}
