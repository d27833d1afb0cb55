/*
 * Identifies a tool package by id, version and optional platform, parsed from a file name of the
 * form id.version.extension. The platform is the last dot-separated part of the id, kept only when
 * it appears in KnownPlatforms.All. Equality and hashing use only id and version.
 */
using System;
using System.IO;
using Octopus.Versioning;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    [System.Diagnostics.DebuggerDisplay("PlatformPackage {PackageId} {Version}")]
    public class PlatformPackage
    {
        public PlatformPackage(string packageId, string version)
        {
            PackageId = packageId;
            Version = version;
        }

        public PlatformPackage(string packageId, string version, string platform)
            : this(packageId, version)
        {
            Platform = platform;
        }

        public string PackageId { get; }
        public string Version { get; }
        public string? Platform { get; }

        public static PlatformPackage? TryParseFrom(string fileName)
        {
            // Only the last extension is removed, then the remaining name is split into id and
            // version; a name that cannot be split yields null.
            var result = PackageIdentity.TryParsePackageIdAndVersion(Path.GetFileNameWithoutExtension(fileName));
            if (result == null)
                return null;

            var version = result.Value.Item2.ToString();
            var rpcPackageId = result.Value.Item1; //This is not a reliable way to parse the package id and loses information (eg Poller versions)

            string rpcPackagePlatform = null;
            // For an id such as A.B.X, X becomes the platform only if KnownPlatforms.All contains
            // it; the id keeps the suffix either way, and an id with no period has no platform.
            var platformIdAfterAnyPeriod = rpcPackageId.LastIndexOf('.');
            if (platformIdAfterAnyPeriod != -1)
            {
                var platform = rpcPackageId.Substring(platformIdAfterAnyPeriod + 1);
                if (KnownPlatforms.All.Contains(platform))
                {
                    rpcPackagePlatform = platform;
                }
            }

            return new PlatformPackage(rpcPackageId, version, rpcPackagePlatform);
        }

        public override bool Equals(object obj)
        {
            return obj is PlatformPackage other && Equals(other);
        }

        /// <summary>
        /// Two packages that differ only in Platform compare equal, matching GetHashCode, which
        /// also leaves Platform out.
        /// </summary>
        protected bool Equals(PlatformPackage other)
        {
            return PackageId == other.PackageId && Version == other.Version;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PackageId, Version);
        }

        public override string ToString()
        {
            // A null platform prints as an empty last field, e.g. Id:1.0.0: with nothing after the
            // final colon.
            return $"{PackageId}:{Version}:{Platform}";
        }
    }
}
