using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Validation;

/// <summary>
/// Fails a collection in which two items share a key (a name, id or slug), naming each repeated
/// key once, e.g. "Each parameter must be unique: 'Url' is used more than once." Keys are
/// compared with the comparer given, else ordinally; items without a key are not compared.
/// </summary>
public class UniqueValidator<T> : AbstractValidator<IEnumerable<T>>
{
    public UniqueValidator(Func<T, string?> keySelector, string singular, string plural, IEqualityComparer<string>? comparer = null)
    {
        RuleFor(items => items).Custom((items, context) =>
        {
            var repeated = (items ?? Enumerable.Empty<T>())
                .Select(keySelector)
                .Where(key => !string.IsNullOrEmpty(key))
                .GroupBy(key => key!, comparer ?? StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToList();

            if (repeated.Count == 0)
                return;

            context.AddFailure(repeated.Count == 1
                ? $"Each {singular} must be unique: '{repeated[0]}' is used more than once."
                : $"Each {singular} must be unique: {string.Join(", ", repeated.Select(k => $"'{k}'"))} are each used more than once ({repeated.Count} {plural}).");
        });
    }
}
