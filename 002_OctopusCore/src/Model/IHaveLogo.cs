/*
 * Contract for identified documents that carry an uploaded logo as a key plus MIME type pair,
 * which implementers remove or replace together. Default methods report whether a logo is present
 * and whether a default should be shown instead.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public interface IHaveLogo : IId
    {
        LogoAttachmentKey LogoAttachmentKey { get; }
        LogoAttachmentMimeType LogoAttachmentMimeType { get; }
        
        void RemoveLogo();
        void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType);
        bool HasLogo()
        {
            return LogoAttachmentKey != null && LogoAttachmentMimeType != null;
        }

        /// <summary>
        /// True when either part is missing or the MIME type does not start with "image", compared
        /// case-insensitively. For example, "text/plain" gives true.
        /// </summary>
        bool ShouldUseDefault()
        {
            return LogoAttachmentKey == null ||
                   LogoAttachmentMimeType == null ||
                   !LogoAttachmentMimeType.Value.StartsWith("image", StringComparison.OrdinalIgnoreCase);
        }
    }
}
