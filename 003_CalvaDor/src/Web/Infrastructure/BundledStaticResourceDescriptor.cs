/*
 * Presents one indexed bundled file through the file-provider IFileInfo contract. It always
 * reports an existing, non-directory file with no physical path, and its content comes from the
 * stored factory on demand.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.FileProviders;

namespace CalvaDor.Web.Infrastructure
{
    [DebuggerDisplay("BundledStaticResourceDescriptor: {" + nameof(Name) + "} {" + nameof(MimeType) + "}")]
    public class BundledStaticResourceDescriptor : IFileInfo
    {
        readonly Func<Stream> createReadStream;

        public BundledStaticResourceDescriptor(long length, string name, string mimeType, DateTimeOffset lastModified,
            bool isHashedAsset, Func<Stream> createReadStream)
        {
            Length = length;
            Name = name;
            MimeType = mimeType;
            LastModified = lastModified;
            IsHashedAsset = isHashedAsset;
            this.createReadStream = createReadStream;
        }

        public bool Exists => true;
        public long Length { get; }
        public string? PhysicalPath => null;
        public string Name { get; }
        public string MimeType { get; }
        public DateTimeOffset LastModified { get; }
        public bool IsHashedAsset { get; }
        public bool IsDirectory => false;
        /// <summary>
        /// Every call runs the factory again. With the loader's factories this opens a new stream
        /// each time, which the caller must dispose.
        /// </summary>
        public Stream CreateReadStream() => createReadStream();
    }
}
