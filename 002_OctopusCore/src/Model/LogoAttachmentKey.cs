/*
 * Wraps a logo attachment key as a string tiny type that accepts only two shapes: word characters,
 * a hyphen and digits, optionally followed by a hyphen and exactly 16 digits.
 */
using System.Text.RegularExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Model
{
    public class LogoAttachmentKey : TinyType<string>
    {
        private const string LegacyAttachmentKeyPattern = @"^[\w]*-[\d]*$";
        private const string AttachmentKeyPattern = @"^[\w]*-[\d]*-[\d]{16}$";
        public LogoAttachmentKey(string value) : base(value)
        {
            // For example, "Projects-1-0123456789012345" matches the current pattern and
            // "Projects-1" matches the legacy one. A null value makes Regex.IsMatch throw
            // ArgumentNullException.
            if (!Regex.IsMatch(value, AttachmentKeyPattern) && !Regex.IsMatch(value, LegacyAttachmentKeyPattern))
            {
                throw new ArgumentException("A valid attachment key in the format {documentId}-{DateTime.UtcNow:yyyyMMddhhmmssff} must be supplied", nameof(value));
            }
        }
    }
}
