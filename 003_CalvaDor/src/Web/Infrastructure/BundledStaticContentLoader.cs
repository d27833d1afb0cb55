/*
 * Indexes the top-level files of the bundled portal package zip so they can be served straight
 * from the archive without extracting it. For each usable entry it records the uncompressed size,
 * name, MIME type and timestamp, plus a factory that reopens the package file and reads only that
 * entry's bytes. Load builds this index once and caches it in loadedResources. Load(virtualPath)
 * and LoadContentAsString look entries up by file name, ignoring case. An environment variable can
 * switch the loader off, and then every lookup yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.AspNetCore.StaticFiles;
using Octopus.Core.Properties;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Serilog;

namespace CalvaDor.Web.Infrastructure
{
    public class BundledStaticContentLoader : IBundledStaticContentLoader, IBundledStaticContentSingleFileLoader
    {
        /// <summary>
        /// Read once per instance. When the variable gives no value, GetValueOrDefault yields
        /// false, so the loader stays enabled by default.
        /// </summary>
        readonly bool bundledContentLoaderDisabled = EnvironmentVariables.TryGet<bool>("OCTOPUS__BundledStaticContent_Disabled", EnvironmentVariableTarget.Process).GetValueOrDefault();
        readonly ProgramDirectoryBundledPackageSourceBase programDirectoryBundledPackageSourceBase;
        readonly ILogger logger;
        /// <summary>
        /// Stays null until a load succeeds. When the package is missing, it stays null and the
        /// next call looks for the package again.
        /// </summary>
        Dictionary<string,BundledStaticResourceDescriptor>? loadedResources;

        public BundledStaticContentLoader(ProgramDirectoryBundledPackageSourceBase programDirectoryBundledPackageSourceBase, ILogger logger)
        {
            this.programDirectoryBundledPackageSourceBase = programDirectoryBundledPackageSourceBase;
            this.logger = logger;
        }

        public bool IsEnabled => !bundledContentLoaderDisabled;

        /// <summary>
        /// These are ZIP compression method codes: 0 means stored and 8 (binary 1000) means
        /// deflate. Entries using any other method are skipped.
        /// </summary>
        const ushort ZipEntryCompressionStored = 0b000;
        const ushort ZipEntryCompressionDeflate = 0b0000_1000;

        /// <summary>
        /// Find the bundled portal package in the program directory, and index the
        /// top-level entries of its zip archive.
        ///
        /// This currently relies on reflection into the internals of ZipArchiveEntry
        /// (to get stream offsets and compression type of each entry). 
        /// </summary>
        public Dictionary<string, BundledStaticResourceDescriptor>? Load()
        {
            if (bundledContentLoaderDisabled) return null;
            // Later calls reuse the cached index, so the package is scanned only on the first
            // successful load.
            if (loadedResources is not null) return loadedResources;


            var bundledPortalPackage = programDirectoryBundledPackageSourceBase.GetPackage("CalvaDor.Portal");
            if (bundledPortalPackage is null) return null;

            var packageFilePath = bundledPortalPackage.FilePath;

            var results = new Dictionary<string, BundledStaticResourceDescriptor>(StringComparer.OrdinalIgnoreCase);
            var contentTypeProvider = new FileExtensionContentTypeProvider();

            // Both lookups reflect into non-public ZipArchiveEntry members. If either comes back
            // null, every entry is skipped with a warning and the index is empty.
            var getOffsetOfCompressedData = typeof(ZipArchiveEntry).GetMethod("GetOffsetOfCompressedData", BindingFlags.Instance | BindingFlags.NonPublic);

            var getCompressionMethodProperty = typeof(ZipArchiveEntry).GetProperty("CompressionMethod", BindingFlags.Instance | BindingFlags.NonPublic);

            using var zip = ZipFile.OpenRead(packageFilePath);
            foreach (var entry in zip.Entries)
            {
                // Only root-level entries (no slash in FullName) are indexed. The package metadata
                // files [Content_Types].xml and the portal nuspec are excluded.
                if (!entry.FullName.Contains("/") && !entry.Name.Contains("[Content_Types].xml") && !entry.Name.Contains("CalvaDor.Portal.nuspec"))
                {
                    var fileName = entry.Name;
                    var compressedLength = entry.CompressedLength;
                    long offsetInCompressedStream;
                    
                    // This offset is where the entry's raw bytes start inside the package file.
                    // The read factory seeks straight to it.
                    if (getOffsetOfCompressedData != null && getOffsetOfCompressedData.Invoke(entry, null) is long offset)
                    {
                        offsetInCompressedStream = offset;
                    }
                    else
                    {
                        logger.Warning("Cannot use portal zip package file {FileName}. Cannot determine offset in zip file.", fileName);
                        continue;
                    }

                    ushort compressionMethod;
                    if (getCompressionMethodProperty != null && getCompressionMethodProperty.GetValue(entry) is { } compressionMethodObject)
                    {
                        // Convert.ChangeType turns the enum-typed property value into its ushort
                        // code.
                        compressionMethod = (ushort)Convert.ChangeType(compressionMethodObject, typeof(ushort));
                        if (compressionMethod != ZipEntryCompressionStored && compressionMethod != ZipEntryCompressionDeflate)
                        {
                            logger.Warning("Embedded portal zip package file {FileName} compressed with {CompressionMethod}. We only support Deflate or Stored; please change the portal zip package build process to create an appropriate zip file.", fileName, compressionMethod);
                            continue;
                        }
                    }
                    else
                    {
                        logger.Warning("Cannot use portal zip package file {FileName}. Cannot determine compression method.", fileName);
                        continue;
                    }

                    // The file extension picks the MIME type; an unknown extension falls back to
                    // application/octet-stream.
                    var mimeType = contentTypeProvider.TryGetContentType(entry.Name, out var contentType) ? contentType : "application/octet-stream";

                    // Cannot capture 'entry', as it's disposed during this loop, so we cannot capture local variables like entry.Name.
                    Func<Stream> createReadStream = compressionMethod switch
                    {
                        ZipEntryCompressionStored => () => new StreamView(File.OpenRead(packageFilePath), offsetInCompressedStream, compressedLength),
                        ZipEntryCompressionDeflate => () => new DeflateStream(new StreamView(File.OpenRead(packageFilePath), offsetInCompressedStream, compressedLength), CompressionMode.Decompress),
                        _ => throw new NotSupportedException($"CompressionMethod {compressionMethod} is not yet supported")
                    };

                    // Add throws on a duplicate key, and keys ignore case. So two root entries
                    // whose names differ only in case make Load throw.
                    results.Add(fileName, new BundledStaticResourceDescriptor(entry.Length, entry.Name, mimeType, entry.LastWriteTime, IsHashedAsset(entry.Name), createReadStream));
                }
            }

            loadedResources = results;
            return results;
        }

        /// <summary>
        /// A case-sensitive substring test anywhere in the name. For example,
        /// "main.hashedasset.abc123.js" gives true and "main.js" gives false.
        /// </summary>
        static bool IsHashedAsset(string resourceName)
        {
            // Assume all assets with 'hashedasset' in their file path are in the format path/to/asset.hashedasset.fingerprint.ext, e.g. path/to/file.hashedasset.abcxyz.js
            // Therefore these files do not need to be validated vsa an ETag
            return resourceName.Contains("hashedasset");
        }

        /// <summary>
        /// Returns null when the loader is off, the package is absent or no entry has that name.
        /// Otherwise it reads the whole entry and decodes it as UTF-8.
        /// </summary>
        public string? LoadContentAsString(string virtualPath)
        {
            var resources = Load();
            if (resources == null)
                return null;
            // Lookup uses the entry's bare file name, not a path.
            if (!resources.TryGetValue(virtualPath, out var resource))
                return null;

            // No reason for us to read large files
            if (resource.Length > 16 * 1024)
                throw new NotSupportedException($"LoadContentAsString max file size is 16k to avoid DoS");

            using var stream = resource.CreateReadStream();
            // The buffer is sized from the uncompressed length recorded when the index was built.
            var array = new byte[resource.Length];
            // Reads repeat until Length bytes arrive or the stream ends; only the bytes read are decoded.
            var read = 0;
            int chunk;
            while (read < array.Length && (chunk = stream.Read(array, read, array.Length - read)) > 0)
                read += chunk;
            return System.Text.Encoding.UTF8.GetString(array, 0, read);
        }

        /// <summary>
        /// Single-entry lookup. It returns null when the loader is disabled, the package is missing
        /// or the name is not indexed.
        /// </summary>
        public BundledStaticResourceDescriptor? Load(string virtualPath)
        {
            var bundledContentDictionary = Load();
            return bundledContentDictionary?.GetValueOrDefault(virtualPath);
        }
    }
}
