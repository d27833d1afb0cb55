using System;
using System.IO;
using System.Text;

namespace Octopus.Core.Model
{
    /// <summary>
    /// Tells an uploaded logo's image format from its first bytes. The name it returns is the
    /// MIME subtype in upper case ("PNG" for image/png); null when the bytes are no known image.
    /// </summary>
    public static class ImageFormatDetection
    {
        const int HeaderLength = 512;

        public static string? GetContentType(Stream stream)
        {
            var header = new byte[HeaderLength];
            var read = 0;
            while (read < header.Length)
            {
                var count = stream.Read(header, read, header.Length - read);
                if (count == 0) break;
                read += count;
            }

            var bytes = header.AsSpan(0, read);

            if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "PNG";
            if (bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "JPEG";
            if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8)) return "GIF";
            if (bytes.StartsWith("BM"u8) && read >= 14) return "BMP";
            if (read >= 12 && bytes.StartsWith("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8)) return "WEBP";
            if (bytes.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0x00 })) return "X-ICON";

            // SVG is text: an optional XML declaration, comments or doctype come before the <svg element.
            var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith("<") && text.Contains("<svg", StringComparison.OrdinalIgnoreCase)) return "SVG+XML";

            return null;
        }
    }
}
