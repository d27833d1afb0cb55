/*
 * Groups MIME type string constants for TrueType, WOFF and WOFF2 fonts and for SVG images. Nesting
 * them by kind keeps font and image types apart at call sites.
 */
namespace CalvaDor.Web
{
    public static class MimeTypes
    {
        public static class Fonts
        {
            public const string Ttf = "application/x-font-ttf";
            public const string Woff = "application/font-woff";
            public const string Woff2 = "font/woff2";
        }
        
        public static class Images
        {
            public const string Svg = "image/svg+xml";
        }
    }
}
