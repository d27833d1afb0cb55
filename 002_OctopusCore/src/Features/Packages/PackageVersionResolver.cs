/*
 * Collects package version overrides and answers which version applies to a given step, package
 * and package reference. Add parses argument strings into entries keyed by step name or package id
 * plus reference name, both compared ignoring case. Default sets a fallback, and ResolveVersion
 * looks entries up in a fixed precedence before falling back to it. A later Add for the same key
 * overwrites the earlier one, and the order of Add and Default calls does not affect resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Features.Packages
{
    /// <summary>
    /// Holds package versions given as "StepOrPackage:Version" or "StepOrPackage:ReferenceName:Version"
    /// arguments (':' or '=' delimited) and resolves a version for each package of a release or run.
    /// </summary>
    public class PackageVersionResolver : IPackageVersionResolver
    {
        static readonly char[] Delimiters = { ':', '=' };

        readonly Dictionary<(string StepNameOrPackageId, string PackageReferenceName), string> versions = new(new KeyComparer());
        string? defaultVersion;

        public void Add(string stepNameOrPackageIdAndVersion)
        {
            if (string.IsNullOrWhiteSpace(stepNameOrPackageIdAndVersion))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(stepNameOrPackageIdAndVersion));

            // The first delimiter in array order that appears anywhere is used, so ':' wins:
            // "Deploy=Web:1.0" splits into step "Deploy=Web" and version "1.0".
            var delimiter = Delimiters.Where(stepNameOrPackageIdAndVersion.Contains).Select(d => (char?)d).FirstOrDefault();
            if (delimiter is null)
                throw new ArgumentException($"The package argument '{stepNameOrPackageIdAndVersion}' must use either the ':' or '=' delimiter.");

            // Split keeps empty parts: "Web:1.0" stores (Web, "") = 1.0, "Web:Ref:2.0" stores
            // (Web, Ref) = 2.0, and "Web:Ref:1.0:beta" has four parts and throws.
            var parts = stepNameOrPackageIdAndVersion.Split(delimiter.Value);
            switch (parts.Length)
            {
                case 2:
                    Add(parts[0], null, parts[1]);
                    break;
                case 3:
                    Add(parts[0], parts[1], parts[2]);
                    break;
                default:
                    throw new ArgumentException($"The package argument '{stepNameOrPackageIdAndVersion}' does not use the expected format of {{Step Name}}{delimiter}{{Version}} or {{Step Name}}{delimiter}{{Package Reference Name}}{delimiter}{{Version}}");
            }
        }

        public void Add(string? stepNameOrPackageId, string? packageReferenceName, string? packageVersion)
        {
            // A blank step or version is skipped silently, so "Web:" passes the delimiter checks
            // and then adds nothing.
            if (string.IsNullOrWhiteSpace(stepNameOrPackageId) || string.IsNullOrWhiteSpace(packageVersion))
                return;

            // Trimming makes " Web " and "Web" the same key; a null reference name is stored as an
            // empty one.
            versions[(stepNameOrPackageId.Trim(), packageReferenceName?.Trim() ?? string.Empty)] = packageVersion.Trim();
        }

        public void Default(string? packageVersion)
        {
            // A blank value clears any earlier default.
            defaultVersion = string.IsNullOrWhiteSpace(packageVersion) ? null : packageVersion.Trim();
        }

        /// <summary>
        /// A step entry wins over a package entry; an entry for the named package reference wins over
        /// one without a reference name; without a match the default version is returned.
        /// </summary>
        public string? ResolveVersion(string? stepName, string? packageId, string? packageReferenceName)
        {
            // Lookup keys are not trimmed, unlike stored ones. Example: with (Deploy, "") = 1.0
            // and (Web, Ref) = 2.0, ResolveVersion("Deploy", "Web", "Ref") returns 2.0 from the
            // first pass, because a reference match outranks a step match.
            var referenceName = packageReferenceName ?? string.Empty;
            foreach (var key in new[] { stepName, packageId })
            {
                if (string.IsNullOrEmpty(key))
                    continue;
                if (versions.TryGetValue((key, referenceName), out var version))
                    return version;
            }

            // The second pass only runs for a named reference; without one, the first pass has
            // already tried the empty reference name.
            if (referenceName.Length > 0)
            {
                foreach (var key in new[] { stepName, packageId })
                {
                    if (string.IsNullOrEmpty(key))
                        continue;
                    if (versions.TryGetValue((key, string.Empty), out var version))
                        return version;
                }
            }

            return defaultVersion;
        }

        public string? ResolveVersion(string? stepName, string? packageId)
            => ResolveVersion(stepName, packageId, null);

        /// <summary>
        /// Compares both parts with ordinal case-insensitive rules, and GetHashCode uses the same
        /// comparer so keys that compare equal also hash alike.
        /// </summary>
        class KeyComparer : IEqualityComparer<(string StepNameOrPackageId, string PackageReferenceName)>
        {
            public bool Equals((string StepNameOrPackageId, string PackageReferenceName) x, (string StepNameOrPackageId, string PackageReferenceName) y)
                => string.Equals(x.StepNameOrPackageId, y.StepNameOrPackageId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(x.PackageReferenceName, y.PackageReferenceName, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode((string StepNameOrPackageId, string PackageReferenceName) obj)
                => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.StepNameOrPackageId), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.PackageReferenceName));
        }
    }
}
