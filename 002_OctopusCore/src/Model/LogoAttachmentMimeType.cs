/*
 * Wraps an image MIME type as a string tiny type, rejecting anything not shaped like
 * image/subtype.
 */
using System.Text.RegularExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Model
{
    public class LogoAttachmentMimeType : TinyType<string>
    {
        /// <summary>
        /// The subtype allows only hyphens, word characters and dots, so "image/png" passes while
        /// "image/svg+xml" throws.
        /// </summary>
        private const string MimeTypePattern = @"^image/[-\w.]+$";
        public LogoAttachmentMimeType(string value) : base(value)
        {
            if (!Regex.IsMatch(value, MimeTypePattern))
            {
                throw new ArgumentException("A valid image mimetype in the format image/{format} must be supplied", nameof(value));
            }
        }
    }
}
