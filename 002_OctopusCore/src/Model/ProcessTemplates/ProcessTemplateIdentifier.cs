/*
 * Identifies a process template by a git ref plus a slug and turns it into a single string, with a
 * separator between the two parts. Parse splits that string, decodes the ref part and rebuilds the
 * record. TryParse wraps Parse without throwing. The type converter lets string-based binding
 * create identifiers through Parse.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Octopus.Core.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using Octopus.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProcessTemplates;

[TypeConverter(typeof(ProcessTemplateIdentifierTypeConverter))]
public record ProcessTemplateIdentifier : IPlatformHubGitId, IParsable<ProcessTemplateIdentifier>
{
    public const char Separator = '|';

    public ProcessTemplateIdentifier(GitRef gitRef, string slug)
    {
        GitRef = gitRef;
        Slug = slug;
    }

    public GitRef GitRef { get; }
    public string Slug { get; }

    public string ToLegacyStringId()
    {
        // Drops the git ref, so identifiers that differ only in ref give the same legacy string.
        return Slug;
    }

    public override string ToString() => $"{GitRef}{Separator}{Slug}";

    public static ProcessTemplateIdentifier Parse(string s, IFormatProvider? provider)
    {
        var parts = s.Split(Separator);

        // Exactly one separator is required: "a|b|c" splits into three parts and throws, and text
        // with no '|' gives one part and throws.
        if (parts.Length != 2)
        {
            throw new FormatException($"Cannot parse '{s}' to ProcessTemplateIdentifier");
        }

        return new ProcessTemplateIdentifier(GitRefResolver.DecodeValue(parts[0]).ToGitRef(), parts[1]);
    }

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out ProcessTemplateIdentifier result)
    {
        // An out parameter must be assigned on every path, so a failed parse returns this fixed
        // value with an empty slug instead of null.
        result = new ProcessTemplateIdentifier("none".ToGitRef(), "");

        if (s == null)
        {
            return false;
        }

        try
        {
            result = Parse(s, provider);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public class ProcessTemplateIdentifierTypeConverter : TypeConverter
{
    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
    {
        return destinationType == typeof(ProcessTemplateIdentifier);
    }

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        return sourceType == typeof(string);
    }

    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        // Null or any non-string input ends here and throws ArgumentNullException.
        if (value is not string s)
        {
            throw new ArgumentNullException(nameof(value));
        }

        return ProcessTemplateIdentifier.Parse(s, culture);
    }
}
