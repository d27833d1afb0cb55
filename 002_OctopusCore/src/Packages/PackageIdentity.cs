using System.Text.RegularExpressions;
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public record PackageIdentity(string Id, IVersion Version, string FeedId) : DependencyIdentity(Id, Version), IDeepCloneable<PackageIdentity>
    {
        /// <summary>
        /// Tries to parse the package and version from a combined string.
        /// </summary>
        /// <param name="idAndVersion">The combined package and version e.g. "SuperLib.1.2.3"</param>
        /// <returns>A result containing both the package and version. If either aren't valid, then this returns false.</returns>
        public static (string packageId, IVersion version)? TryParsePackageIdAndVersion(string idAndVersion)
        {
            // Required because PackageId is a free prefix.
            // Not PackageIdentityValidator.IsValidNugetPackageId, because we don't want to have to limit custom built-in steps
            // to nuget id constraints.
            //
            // E.g.
            // - MySQL.Database.0.0.1 where MySQL.Database is package and 0.0.1 version
            const string regex =
                @"^(?<packageId>(\w+([_.-]\w+)*?))\.(?<semanticVersion>(\d+(\.\d+){0,3}(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?)(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?)$";
            var match = Regex.Match(idAndVersion, regex);

            var packageIdResult = match.Groups["packageId"];
            var semanticVersionResult = match.Groups["semanticVersion"];

            // A failed match leaves both groups unsuccessful, so any non-matching string returns
            // null here.
            if (!packageIdResult.Success)
                return null;

            var packageId = packageIdResult.Value;

            // The regex only pre-shapes the version. VersionFactory can still reject it.
            if (VersionFactory.TryCreateSemanticVersion(semanticVersionResult.Value) is not { } version)
                return null;

            return (packageId, version);
        }

        public override PackageIdentity DeepClone()
        {
            //this type is immutable, so its ok to return itself from deep clone.
            return this;
        }

        /// <summary>
        /// Prints as "Id v1.2.3". FeedId is left out, so identities from different feeds can print
        /// the same.
        /// </summary>
        public override string ToString()
        {
            return $"{Id} v{Version}";
        }
    }
}
