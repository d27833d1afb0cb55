/*
 * Request for project summaries drawn from every space rather than one, answered by
 * GetAllProjectSummariesAcrossAllSpacesBffResponse. Every member is optional. Ids narrows the
 * result to named projects, and each string filter narrows it by name, space, project group or
 * environment. The paired Excluded filters leave a space, group or environment out instead. The
 * type is marked Experimental.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[Experimental]
[MessageContract]
public class GetAllProjectSummariesAcrossAllSpacesBffRequest : IRequest<GetAllProjectSummariesAcrossAllSpacesBffRequest, GetAllProjectSummariesAcrossAllSpacesBffResponse>
{
    [Description("A set of Project IDs to retrieve ProjectSummaries for. Example: Project-101,Project-201")]
    [Optional]
    public string[] Ids { get; set; } = Array.Empty<string>();

    [Description("Filter results if name contains")]
    [Optional]
    public string? FilterByName { get; set; }

    [Description("Filter results to projects in space")]
    [Optional]
    public string? FilterBySpace { get; set; }

    [Description("Filter results to projects not in space")]
    [Optional]
    public string? FilterByExcludedSpace { get; set; }

    [Description("Filter results to projects in group")]
    [Optional]
    public string? FilterByProjectGroup { get; set; }

    [Description("Filter results to projects not in group")]
    [Optional]
    public string? FilterByExcludedProjectGroup { get; set; }

    [Description("Filter results to projects can deploy to environment")]
    [Optional]
    public string? FilterByEnvironment { get; set; }

    [Description("Filter results to projects can not deploy to environment")]
    [Optional]
    public string? FilterByExcludedEnvironment { get; set; }
}
