/*
 * Names an image format by matching a stream's first bytes against a table of leading byte
 * signatures, returning null when nothing matches. Bytes are read one at a time, and every
 * signature is tested after each byte, so the shortest matching signature wins.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CalvaDor.Web.Api.Actions
{
    public static class ImageFormatDetection
    {
        internal static readonly Dictionary<byte[], string> ImageFormatDecoders = new Dictionary<byte[], string>
        {
            { new byte[]{0x42, 0x4D}, "Bmp"},
            { new byte[]{0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A}, "Png" },
            { new byte[]{0x47, 0x49, 0x46, 0x38, 0x37, 0x61}, "Gif" },
            { new byte[]{0x47, 0x49, 0x46, 0x38, 0x39, 0x61}, "Gif" },
            { new byte[]{0xFF, 0xD8, 0xFF}, "Jpeg" }
        };

        public static string GetContentType(Stream fileStream)
        {
            try
            {
                using (var bin = new BinaryReader(fileStream, new UTF8Encoding(), true))
                {
                    // This is the longest key's length (eight here). Slots not yet read stay zero.
                    var maxByteLength = ImageFormatDecoders.Keys.OrderByDescending(x => x.Length).First().Length;
                    var bytesToRead = new byte[maxByteLength];
                    for (var i = 0; i < maxByteLength; i++)
                    {
                        // If the stream ends first, ReadByte throws and the catch below turns that
                        // into null.
                        bytesToRead[i] = bin.ReadByte();

                        foreach (var item in ImageFormatDecoders)
                        {
                            if (!StartsWith(bytesToRead, item.Key))
                                continue;

                            //make sure we return the stream at the start
                            fileStream.Position = 0;
                            return item.Value;
                        }
                    }

                    // Reached after a full buffer with no match; the stream is rewound as on a
                    // match.
                    fileStream.Position = 0;
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        static bool StartsWith(byte[] thisBytes, byte[] thatBytes)
        {
            // Only as many bytes as the signature holds are compared, which the buffer length
            // always covers.
            for (int i = 0; i < thatBytes.Length; ++i)
            {
                if (thisBytes[i] != thatBytes[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
