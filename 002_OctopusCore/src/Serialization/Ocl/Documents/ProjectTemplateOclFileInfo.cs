/*
 * Builds an OclFileInfo for a project template document: the given file name inside
 * project-templates/{slug}, with the slug's Value as the folder.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectTemplateOclFileInfo
    {
        public const string FolderName = "project-templates";

        public static OclFileInfo FromFileName(string fileName, ProjectTemplateSlug slug)
        {
            return new OclFileInfo(fileName, $"{FolderName}/{slug.Value}");
        }
    }
}
