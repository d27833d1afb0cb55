/*
 * Lists package notes, each tying a package id, feed id and version to the result of fetching that
 * package's notes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class PackageNoteListResource : Resource
    {
        public PackageNote[] Packages { get; set; }
    }

    public class PackageNote
    {
        public string PackageId { get; set; }
        public string FeedId { get; set; }
        public string Version { get; set; }
        public PackageNotesResult Notes { get; set; }
    }
}
