/*
 * Mutable holder for release notes, description and optional publish time, with a shared Empty
 * instance whose properties start null.
 */
using System;
using NuGet.Packaging.Core;

namespace Octopus.Core.Packages
{
    public class PackageNotes
    {
        public string ReleaseNotes { get; set; }
        public string Description { get; set; }
        public DateTimeOffset? Published { get; set; }

        public static PackageNotes Empty = new PackageNotes();
    }
}
