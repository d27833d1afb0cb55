/*
 * Rejects slugs longer than 210 characters by throwing a DomainException that names the slug and
 * the limit.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model.ProjectTemplates;

public static class ProjectTemplateSlugValidator
{
    public const int MaximumLength = 210;

    public static void EnsureSlugDoesNotExceedMaximumLength(string value)
    {
        if (value.Length > MaximumLength)
            throw new DomainException($"The slug '{value}' exceeds the maximum length of {MaximumLength} characters.");
    }
}
