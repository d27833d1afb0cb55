/*
 * Pairs an embedded manifest resource name with the MIME type it is served with.
 */
using System.Diagnostics;

namespace CalvaDor.Web.Infrastructure
{
    [DebuggerDisplay("Resource: {" + nameof(ManifestResourceName) + "} / MIME: {" + nameof(MimeType) + "}")]
    public class EmbeddedStaticResource
    {
        public string ManifestResourceName;
        public string MimeType;
    }
}
