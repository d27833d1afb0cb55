/*
 * Flat view data for one release: id, version text, assembly time and notes.
 */
using System;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseModel
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
