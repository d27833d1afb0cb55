using System;
using System.IO;
using System.Linq;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    /// <summary>
    /// Builds and reads package file names. A cached file is named "id@version" plus the extension,
    /// the id lower-cased and both parts escaped (the escaper encodes '@', so the separator cannot
    /// occur inside either part); the friendly name is the plain "id.version" plus the extension.
    /// </summary>
    public static class PackageName
    {
        const char CacheSeparator = '@';

        // Multi-part extensions are tried before the last dot, so "1.0.tar.gz" keeps ".tar.gz" whole.
        static readonly string[] MultiPartExtensions = [".tar.gz", ".tar.bz2", ".tar.bz", ".tar.xz"];

        public static string ToCachedFileName(string packageId, IVersion version, string extension)
            => EscapedStem(packageId, version) + extension;

        /// <summary>
        /// One pattern per extension. The trailing wildcard also matches a file still being written
        /// (its name ends in '~'); the cache skips those itself.
        /// </summary>
        public static string[] ToSearchPatterns(string packageId, string[] extensions, IVersion version)
        {
            var stem = EscapedStem(packageId, version);
            return extensions.Select(extension => stem + extension + "*").ToArray();
        }

        /// <summary>
        /// Reads the id, version and extension back from a cached file name (a full path is also
        /// accepted). Throws when the name is not in the cached form.
        /// </summary>
        public static PackageFileNameMetadata FromFile(string path)
        {
            var fileName = Path.GetFileName(path);
            var separatorIndex = fileName.LastIndexOf(CacheSeparator);
            if (separatorIndex <= 0)
                throw new FormatException($"Unable to determine the package id and version from the file name '{fileName}'.");

            var packageId = FileNameEscaper.Unescape(fileName.Substring(0, separatorIndex));
            var (versionText, extension) = SplitExtension(fileName.Substring(separatorIndex + 1));
            var version = VersionFactory.TryCreateVersion(FileNameEscaper.Unescape(versionText));
            if (version == null)
                throw new FormatException($"Unable to determine the package version from the file name '{fileName}'.");

            return new PackageFileNameMetadata(packageId, version, extension);
        }

        public static string ToFriendlyName(PackageFileNameMetadata metadata)
            => $"{metadata.PackageId}.{metadata.Version}{metadata.Extension}";

        /// <summary>
        /// Reads a plain "id.version.extension" name, as found in a feed. The id is taken up to the
        /// first dot after which the rest parses as a version. Null when no split parses.
        /// </summary>
        public static (string PackageId, IVersion Version, string Extension)? TryParseUnsafeFileName(string fileName)
        {
            var (stem, extension) = SplitExtension(fileName);
            for (var dot = stem.IndexOf('.'); dot > 0; dot = stem.IndexOf('.', dot + 1))
            {
                var version = VersionFactory.TryCreateVersion(stem.Substring(dot + 1));
                if (version != null)
                    return (stem.Substring(0, dot), version, extension);
            }

            return null;
        }

        static string EscapedStem(string packageId, IVersion version)
            => FileNameEscaper.Escape(packageId.ToLowerInvariant()) + CacheSeparator + FileNameEscaper.Escape(version.ToString());

        static (string Stem, string Extension) SplitExtension(string fileName)
        {
            var multiPart = MultiPartExtensions.FirstOrDefault(e => fileName.EndsWith(e, StringComparison.OrdinalIgnoreCase));
            var extension = multiPart != null ? fileName.Substring(fileName.Length - multiPart.Length) : Path.GetExtension(fileName);
            return (fileName.Substring(0, fileName.Length - extension.Length), extension);
        }
    }
}
