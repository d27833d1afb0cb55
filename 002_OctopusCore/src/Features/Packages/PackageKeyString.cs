/*
 * Checks case-insensitive key strings shaped like feed:package:version and splits them back into a
 * PackageKey. The constructor requires text, a colon, text, a colon and text. The extension splits
 * on every colon first and URL-decodes each part afterwards, so a colon inside a part must arrive
 * encoded as %3A. Only the first three parts are used.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Packages
{
    public class PackageKeyString : CaseInsensitiveStringTinyType
    {
        const string PackageKeyStringPattern = "^.+:.+:.+$";

        public PackageKeyString(string value) : base(value)
        {
            if (!Regex.IsMatch(value, PackageKeyStringPattern))
                throw new ArgumentException($"A valid string in the format {{FeedId}}:{{PackageId}}:{{PackageVersion}} must be supplied", nameof(value));
        }
    }

    public static class PackageKeyStringExtensionMethods
    {
        public static PackageKey ToUrlDecodedPackageIdentifier(this PackageKeyString packageKeyString)
        {
            var urlDecodedSections = packageKeyString.ToString()
                .Split(':')
                .Select(System.Web.HttpUtility.UrlDecode)
                .ToArray();

            return new PackageKey(urlDecodedSections[0], urlDecodedSections[1], urlDecodedSections[2]);
        }
    }
}
