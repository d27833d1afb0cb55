/*
 * Describes where a project import comes from. An abstract base exposes a fixed Type string, which
 * is "space" for imports from another space and "upload" for an uploaded file.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public abstract class ProjectImportSource
    {
        public abstract string Type { get; }
    }

    public class ProjectImportFromSpaceSource : ProjectImportSource
    {
        public override string Type => "space";

        public SpaceId SpaceId { get; set; }

        public string TaskId { get; set; }
    }

    public class ProjectImportFromUploadSource : ProjectImportSource
    {
        public override string Type => "upload";

        public string UploadedFileId { get; set; }
    }
}
