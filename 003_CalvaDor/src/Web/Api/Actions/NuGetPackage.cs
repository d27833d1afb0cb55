/*
 * Builds and parses the string ids of package resources. MakeResourceId joins "packages", an
 * optional feed part, the package id and the version, and ParseResourceVersion splits an id of
 * that form back into package id and version. ToResource maps a package to its API resource, with
 * links built from that id.
 */
using System;
using System.Xml.Serialization;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    internal static class NuGetPackage
    {
        public static string MakeResourceId(string feedId, string packageId, SemanticVersion packageVersion)
        {
            // The built-in feed adds nothing, so Acme 1.0.0 becomes "packages-Acme-1.0.0", while a
            // feed "X" gives "packages-X-Acme-1.0.0".
            var feedIdPrefix = feedId == Feed.BuiltInId ? "" : "-" + feedId;
            return $"packages{feedIdPrefix}-{packageId}-{packageVersion}";
        }

        public static PackageResource ToResource(IPackage package, bool includeNotes)
        {
            var nuGetPackage = new PackageResource
            {
                Id = MakeResourceId(Feed.BuiltInId, package.PackageId, package.Version),
                NuGetPackageId = package.PackageId,
                Description = package.Description,
                Title = package.Title,
                Summary = package.Summary,
                Version = package.Version.ToString(),
                PackageSizeBytes = package.GetSize(),
                FileExtension = package.FileExtension
            };

            if (includeNotes)
            {
                nuGetPackage.ReleaseNotes = package.ReleaseNotes;
            }

            // Dates with no value or a year of 1800 or earlier are treated as unset and shown as
            // an empty string.
            if (package.Published.HasValue && package.Published.Value.Year > 1800)
            {
                nuGetPackage.Published = package.Published.Value.ToLocalTime().NormalFormatDateAndTime();
            }
            else
            {
                nuGetPackage.Published = string.Empty;
            }

            nuGetPackage.Links = LinkCollection.Self(WebRoutes.Api.Packages.Get.Resolve(new {id = nuGetPackage.Id}))
                .Add("AllVersions", WebRoutes.Api.Packages.Template.Resolve(new {packageId = nuGetPackage.NuGetPackageId}))
                .Add("Feed", WebRoutes.Api.Feeds.Get.Resolve(new {id = Feed.BuiltInId}))
                .Add("Raw", WebRoutes.Api.Packages.Raw.Resolve(new {id = nuGetPackage.Id}));

            return nuGetPackage;
        }

        public static bool ParseResourceVersion(string id, out string nuGetPackageId, out SemanticVersion version)
        {
            nuGetPackageId = null;
            version = null;

            // Ids that contain "-feeds-" are not parsed here and return false.
            if (id.Contains("-feeds-"))
            {
                return false;
            }

            // Replace removes every "packages-" in the string, not only the leading one.
            var truncatedId = id.Replace("packages-", "");
            // The version must hold a dot, and the id ends at the last hyphen before that dot after
            // which a version parses, so "packages-Acme.Web-1.2.0" gives "Acme.Web" and "1.2.0".
            var lastDotIndex = truncatedId.LastIndexOf('.');
            if (lastDotIndex == -1)
            {
                return false;
            }

            var hyphenAfterId = truncatedId.LastIndexOf('-', lastDotIndex);
            var candidateHyphen = hyphenAfterId;
            // Walks hyphens leftward until the text after one parses as a version. For
            // "Acme.Web-1.2.0-rc.1", "rc.1" fails and then "1.2.0-rc.1" parses. A hyphen at index
            // 0 is never tried.
            while (candidateHyphen > 0)
            {
                if (SemanticVersion.TryParse(truncatedId.Substring(candidateHyphen + 1), out version))
                {
                    hyphenAfterId = candidateHyphen;
                    break;
                }

                candidateHyphen = truncatedId.LastIndexOf('-', candidateHyphen - 1);
            }
            // With no hyphen before the last dot, there is no id part to split off.
            if (hyphenAfterId == -1)
            {
                return false;
            }

            nuGetPackageId = truncatedId.Substring(0, hyphenAfterId);

            // Parses again because the loop can end without a match, and then the text after the
            // first hyphen found fails here.
            if (!SemanticVersion.TryParse(truncatedId.Substring(hyphenAfterId + 1), out version))
            {
                return false;
            }

            return true;
        }
    }
}
