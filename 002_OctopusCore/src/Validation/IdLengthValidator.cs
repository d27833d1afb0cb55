using FluentValidation;
using FluentValidation.Validators;

namespace Octopus.Core.Validation;

/// <summary>
/// The length rule for ids held as tiny types: the id's text must be between the given lengths.
/// A null id passes (a NotNull rule reports it); {MinLength}, {MaxLength} and {TotalLength} are
/// offered to the message, as for string lengths.
/// </summary>
public class IdLengthValidator<T, TProperty> : PropertyValidator<T, TProperty>
{
    public IdLengthValidator(int min, int max)
    {
        Min = min;
        Max = max;
    }

    public int Min { get; }
    public int Max { get; }

    public override string Name => "LengthValidator";

    public override bool IsValid(ValidationContext<T> context, TProperty value)
    {
        if (value is null) return true;

        var length = value.ToString()?.Length ?? 0;
        if (length >= Min && length <= Max) return true;

        context.MessageFormatter
            .AppendArgument("MinLength", Min)
            .AppendArgument("MaxLength", Max)
            .AppendArgument("TotalLength", length);
        return false;
    }

    protected override string GetDefaultMessageTemplate(string errorCode)
        => "'{PropertyName}' must be between {MinLength} and {MaxLength} characters. You entered {TotalLength} characters.";
}
