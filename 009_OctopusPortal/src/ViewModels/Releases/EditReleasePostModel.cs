/*
 * Holds the fields posted when creating or editing a release, with the chosen package version for
 * each step kept in PackageVersions, keyed by step id.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Releases {
    public class EditReleasePostModel {
        public string Id { get; set; }
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string LastVersion { get; set; }
        public string Slug { get; set; }

        public IDictionary<string, string> PackageVersions { get; set; }
        
        public bool CanChangeVersion { get; set; }
        public bool CanDelete { get; set; }
        public bool IsExisting { get { return !string.IsNullOrWhiteSpace(Id); } }

        /// <summary>
        /// Returns null instead of throwing when the step id has no entry; PackageVersions must not
        /// be null.
        /// </summary>
        public string SelectedVersion(string stepId) {
            if (!PackageVersions.ContainsKey(stepId))
                return null;
            return PackageVersions[stepId];
        }
    }
}
