/*
 * Holds the parsed contents of a Helm repository index: an API version and, for each chart, its
 * listed versions with metadata. All setters are private, so outside code can only read these
 * values.
 */
using System;
using System.Collections.Generic;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Helm
{
    public class HelmFile
    {
        public string ApiVersion { get; private set; }

        /// <summary>
        /// Keyed by chart id. HelmPackageFeed matches these keys case-insensitively and returns the
        /// stored key as the exact package id.
        /// </summary>
        public Dictionary<string, ChartData[]> Entries { get; private set; }

        public class ChartData
        {
            public IVersion Version { get; private set; }
            public string Description { get; private set; }
            public string Name { get; private set; }
            public DateTimeOffset? Created { get; private set; }
            public IEnumerable<string> Urls { get; private set; }
            /// <summary>
            /// Deprecated entries are left out of search, version listing and latest-version
            /// lookups, but GetNotes and downloads still match them.
            /// </summary>
            public bool Deprecated { get; private set; }
        }
    }
}
