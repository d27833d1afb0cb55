/*
 * Holds a resource's zip entry name, MIME type and raw bytes. ContentAsString decodes the bytes as
 * UTF-8 and throws if Content is null.
 */
using System.Diagnostics;
using System.Text;

namespace CalvaDor.Web.Infrastructure
{
    [DebuggerDisplay("Resource: {" + nameof(ZipFileEntryName) + "} / MIME: {" + nameof(MimeType) + "}")]
    public class BundledStaticResource
    {
        public string ZipFileEntryName;
        public string MimeType;

        public byte[] Content { get; set; }

        public string ContentAsString => Encoding.UTF8.GetString(Content);
    }
}
