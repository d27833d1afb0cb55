/*
 * Summarizes a release by its id and version. The Version property carries annotations that make
 * it required, cap its length at 349 characters and mark it for trimming and writing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources
{
    public class ReleaseSummaryResource: Resource
    {
        public ReleaseSummaryResource() {}
        /// <summary>
        /// Stores releaseId in the inherited Id, so the summary's id is the release's own id.
        /// </summary>
        public ReleaseSummaryResource(string releaseId, string version)
        {
            Id = releaseId;
            Version = version;
        }
        [Required(ErrorMessage = "Please provide a version number for this release.")]
        [StringLength(349, ErrorMessage = "The version number is too long. Please enter a shorter version number.")]
        [Trim]
        [Writeable]
        public string Version { get; set; }
    }
}
