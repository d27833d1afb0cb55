/*
 * Describes an uploaded import file as a resource whose id is its file name.
 */
#nullable enable
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProjectImportFile : IResource<string>
    {
        public ProjectImportFile(string fileName)
        {
            Id = fileName;
            FileName = fileName;
            // Starts with an empty link collection, which callers may fill or replace.
            Links = new LinkCollection();
        }

        public string Id { get; }
        public string FileName { get; }
        public LinkCollection? Links { get; set; }
    }
}
