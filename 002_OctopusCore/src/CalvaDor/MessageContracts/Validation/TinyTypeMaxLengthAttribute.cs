using System.ComponentModel.DataAnnotations;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Validation;

/// <summary>
/// The string inside a tiny type (or a plain string) may hold at most Length characters; the API
/// description shows the same limit. A missing value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public sealed class TinyTypeMaxLengthAttribute : ValidationAttribute
{
    public TinyTypeMaxLengthAttribute(int length) : base("{0} cannot be longer than {1} characters.")
    {
        Length = length;
    }

    public int Length { get; }

    public override string FormatErrorMessage(string name) => string.Format(ErrorMessageString, name, Length);

    public override bool IsValid(object? value)
    {
        var text = value switch
        {
            null => null,
            TinyType<string> tinyType => tinyType.Value,
            string s => s,
            _ => value.ToString()
        };
        return text == null || text.Length <= Length;
    }
}
