/*
 * Three framing header choices; None, value 0 and so the default, is the allow-from fallback. The
 * descriptions are reflection metadata only.
 */
using System.ComponentModel;

namespace Octopus.Core.WebPortal
{
    public enum XFrameOption
    {
        [Description("Fallback to previous behavior using X-Frame-Options allow-from")]
        None,
        [Description("The page can only be displayed in a frame on the same origin as the page itself.")]
        SameOrigin,
        [Description("The page cannot be displayed in a frame, regardless of the site attempting to do so.")]
        Deny
    }
}
