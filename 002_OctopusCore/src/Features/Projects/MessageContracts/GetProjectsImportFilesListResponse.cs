/*
 * Response holding the import file array. Id and Links are optional, are not set by the
 * constructor, and stay null until assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetProjectsImportFilesListResponse
{
    protected GetProjectsImportFilesListResponse()
    {
    }

    public GetProjectsImportFilesListResponse(ProjectImportFile[] projectImportFiles)
    {
        ProjectImportFiles = projectImportFiles;
    }
    
    [Required]
    public ProjectImportFile[] ProjectImportFiles { get; set; } = null!;

    [Optional]
    public string? Id { get; set; }

    [Optional]
    public List<string>? Links { get; set; }
}
