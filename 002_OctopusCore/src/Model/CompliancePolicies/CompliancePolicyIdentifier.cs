/*
 * Identifies a compliance policy by a git ref and a slug, and converts that pair to and from a
 * single "ref|slug" string. ToString writes the ref, then the '|' separator, then the slug.
 * TryParse splits the text on '|' and decodes the first part with GitRefResolver.DecodeValue
 * before turning it into a GitRef. Parse wraps TryParse and throws FormatException on failure, and
 * the TypeConverter routes string input through Parse so the id can be bound from text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Git;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.CompliancePolicies
{
    [TypeConverter(typeof(CompliancePolicyIdentifierTypeConverter))]
    public record CompliancePolicyIdentifier(GitRef GitRef, string Slug) : IPlatformHubGitId, IGitId, IPersistenceTypedId, IParsable<CompliancePolicyIdentifier>
    {
        /// <summary>
        /// TryParse assigns this value to result before doing any checks. A failed parse therefore
        /// returns false with this placeholder, not null.
        /// </summary>
        private static readonly CompliancePolicyIdentifier Unknown = new(GitRefExtensionMethods.ToGitRef("none"), "");
        public const char Separator = '|';

        /// <summary>
        /// Returns only the slug and drops the git ref.
        /// </summary>
        public string ToLegacyStringId()
        {
            return Slug;
        }

        public override string ToString()
        {
            return $"{GitRef}{Separator}{Slug}";
        }

        public static CompliancePolicyIdentifier Parse(string s, IFormatProvider? provider)
        {
            if (TryParse(s, provider, out var result))
            {
                return result;
            }

            throw new FormatException("Cannot parse '" + s + "' to CompliancePolicyIdentifier");
        }

        public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [NotNullWhen(true)] out CompliancePolicyIdentifier? result)
        {
            result = Unknown;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            // Splits on every '|' character, so a ref or slug that contains '|' gives more than
            // two parts and the parse is rejected. For example, "main|my-policy" gives 2 parts and
            // succeeds, while "a|b|c" gives 3 parts and returns false.
            var deserialisedId = s.Split(Separator);

            if (deserialisedId.Length != 2)
            {
                return false;
            }

            result = new CompliancePolicyIdentifier(GitRefResolver.DecodeValue(deserialisedId[0]).ToGitRef(), deserialisedId[1]);
            return true;
        }
    }
    public class CompliancePolicyIdentifierTypeConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        {
            return destinationType == typeof(CompliancePolicyIdentifier);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
        {
            // A null value, or any value that is not a string, throws ArgumentNullException before
            // any parsing happens.
            if (value is not string source)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return CompliancePolicyIdentifier.Parse(source, culture);
        }
    }
}
