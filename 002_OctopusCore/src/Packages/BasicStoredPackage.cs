/*
 * Describes a package file on disk by id, version, path, size and extension, and opens that file
 * for reading through a supplied file system.
 */
using System.IO;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public class BasicStoredPackage : IVersionedPackage
    {
        public BasicStoredPackage(string packageId, IVersion version, string fullPath, long size, string fileExtension)
        {
            FullPath = fullPath;
            Version = version;
            PackageId = packageId;
            Size = size;
            FileExtension = fileExtension;
        }

        /// <summary>
        /// Size stays at zero here; derived types fill it through the protected setter.
        /// </summary>
        protected BasicStoredPackage(string packageId, IVersion version, string fullPath, string fileExtension)
        {
            FullPath = fullPath;
            Version = version;
            PackageId = packageId;
            FileExtension = fileExtension;
        }

        [JsonConverter(typeof(OctopusVersionConverter), true)]
        public IVersion Version { get; }

        // ReSharper disable once MemberCanBeProtected.Global
        public string FullPath { get; }
        
        public string PackageId { get; }
        public long Size { get; protected set; }

        public string FileExtension { get; }

        public override string ToString()
        {
            // Gives the id, then "v" and the version, then the size as formatted by
            // ToFileSizeString in brackets.
            return $"{PackageId} v{Version} ({Size.ToFileSizeString()})";
        }

        public Stream Open(IOctopusFileSystem fileSystem)
        {
            // The stream is read-only with FileShare.Read: other readers may open the file
            // meanwhile, writers may not. The caller must dispose the returned stream.
            return fileSystem.OpenFile(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
