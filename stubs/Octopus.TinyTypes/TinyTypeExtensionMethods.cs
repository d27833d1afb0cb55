// Stand-in for the Octopus.TinyTypes library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.TinyTypes;

public static class TinyTypeExtensionMethods
{
    /// <summary>True when the type derives from <see cref="TinyType{T}"/> (at any depth).</summary>
    public static bool IsTinyType(this Type type) => FindTinyTypeBase(type) is not null;

    /// <summary>The T of the <see cref="TinyType{T}"/> the type derives from (string for a string id).</summary>
    public static Type UnderlyingValueType(this Type type)
        => FindTinyTypeBase(type)?.GetGenericArguments()[0]
           ?? throw new ArgumentException($"{type.FullName} is not a tiny type", nameof(type));

    /// <summary>Makes the tiny type <typeparamref name="TTinyType"/> from a string; null stays null.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    public static TTinyType? ToTinyType<TTinyType>(this string? value) where TTinyType : TinyType<string>
        => value is null ? null : TinyType<string>.Create<TTinyType>(value);

    /// <summary>Makes the tiny type <typeparamref name="TTinyType"/> from a string through its one-argument constructor.</summary>
    public static TTinyType Create<TTinyType>(this string value) where TTinyType : TinyType<string>
        => TinyType<string>.Create<TTinyType>(value);

    static Type? FindTinyTypeBase(Type? type)
    {
        for (; type is not null && type != typeof(object); type = type.BaseType)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(TinyType<>))
                return type;
        }

        return null;
    }
}
