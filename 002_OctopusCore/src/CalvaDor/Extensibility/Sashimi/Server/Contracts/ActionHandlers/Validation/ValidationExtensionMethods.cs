using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

/// <summary>Rules over an action's raw property values (by property name).</summary>
public static class ValidationExtensionMethods
{
    /// <summary>
    /// Fails with the message given unless the property is present with a non-empty value; the
    /// failure is reported against the property's name.
    /// </summary>
    public static IRuleBuilderOptions<T, IReadOnlyDictionary<string, string>> MustHaveProperty<T>(
        this IRuleBuilder<T, IReadOnlyDictionary<string, string>> ruleBuilder,
        string property,
        string errorMessage)
    {
        return ruleBuilder.Must(properties => properties.TryGetValue(property, out var value) && !string.IsNullOrEmpty(value))
            .OverridePropertyName(property)
            .WithMessage(errorMessage);
    }
}
