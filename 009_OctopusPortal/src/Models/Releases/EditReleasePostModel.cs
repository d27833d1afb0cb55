/*
 * Carries the fields posted when a release is created or edited. An Id that is null or whitespace
 * marks a new release, and PackageVersions maps step ids to chosen package versions.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Portal.Models.Releases
{
    public class EditReleasePostModel
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string LastVersion { get; set; }
        public string Slug { get; set; }
        public IDictionary<string, string> PackageVersions { get; set; }
        public bool CanChangeVersion { get; set; }
        public bool CanDelete { get; set; }

        public bool IsExisting
        {
            get { return !String.IsNullOrWhiteSpace(Id); }
        }

        public string SelectedVersion(string stepId)
        {
            // Returns null for a step with no entry, but throws if PackageVersions itself is null.
            if (!PackageVersions.ContainsKey(stepId))
                return null;
            return PackageVersions[stepId];
        }
    }
}
