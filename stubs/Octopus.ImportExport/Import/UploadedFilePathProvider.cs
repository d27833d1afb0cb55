// Stand-in for the import/export library's upload path provider (outside code that no registry here serves): written from this program's calls.
using System.IO;
using Octopus.Core.Configuration;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.ImportExport.Import;

/// <summary>
/// Places uploaded project import files under the server's configured imports folder, one
/// directory per space; the files in it are named by their uploaded file id.
/// </summary>
public class UploadedFilePathProvider
{
    readonly IOctopusPaths octopusPaths;

    public UploadedFilePathProvider(IOctopusPaths octopusPaths)
    {
        this.octopusPaths = octopusPaths;
    }

    public string UploadedProjectImportFileDirectory(SpaceId spaceId)
        => Path.Combine(octopusPaths.ImportsDirectory, spaceId.Value);
}
