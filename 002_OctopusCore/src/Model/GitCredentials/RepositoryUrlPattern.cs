using System;
using Octopus.Core.Model.Exceptions;
using Octopus.TinyTypes;
using Octopus.TinyTypes.Json;

[assembly: RegisterTinyType(typeof(Octopus.Core.Model.GitCredentials.RepositoryUrlPattern))]
namespace Octopus.Core.Model.GitCredentials;

public class RepositoryUrlPattern : CaseSensitiveStringTinyType
{
    /// <summary>
    /// The value is trimmed before it is stored and validated, so surrounding whitespace never
    /// takes part in matching.
    /// </summary>
    public RepositoryUrlPattern(string value)
        : base(value.Trim())
    {
        ValidateUrl(value.Trim());
    }

    static void ValidateUrl(string allowListEntry)
    {
        var urlToValidate = allowListEntry;

        // 'allowListEntry' is only valid if it's a valid absolute URI after
        // removing the single trailing '*' wildcard, if one exists
        if (urlToValidate.EndsWith('*'))
            urlToValidate = urlToValidate[..^1];

        // Ensure that the '*' wildcard character appears nowhere else in 'allowListEntry'
        if (urlToValidate.Contains('*', StringComparison.OrdinalIgnoreCase))
            throw new DomainException("The '*' wildcard character can only appear at the end of the url.");

        if (!Uri.TryCreate(urlToValidate, UriKind.Absolute, out _))
            throw new DomainException($"'{urlToValidate}' is not a valid URL.");
    }
}
