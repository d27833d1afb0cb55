/*
 * Outcome of fetching package notes; DisplayMessage returns Notes on success and FailureReason
 * otherwise, and either may be null.
 */
using System;

namespace Octopus.Core.Resources
{
    public class PackageNotesResult
    {
        public bool Succeeded { get; set; }
        public string? Notes { get; set; }
        public string? FailureReason { get; set; }
        public string? DisplayMessage => Succeeded ? Notes : FailureReason;
        public DateTimeOffset? Published { get; set; }
    }
}
