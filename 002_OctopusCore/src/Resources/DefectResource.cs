using System;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// A defect reported against a release, as the API shows it: its description, whether it is
    /// resolved, who changed it last, and links to the release and to resolving it.
    /// </summary>
    public class DefectResource : Resource
    {
        public DefectResource()
        {
        }

        /// <summary>
        /// A newly reported defect: Status keeps its first value, Unresolved.
        /// </summary>
        public DefectResource(string description)
        {
            Description = description;
        }

        public string? Description { get; set; }

        public DefectStatus Status { get; set; }

        public string? LastModifiedBy { get; set; }

        public DateTimeOffset? LastModifiedOn { get; set; }
    }
}
