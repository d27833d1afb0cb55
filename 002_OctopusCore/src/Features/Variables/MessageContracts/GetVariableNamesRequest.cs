/*
 * Request and response pair for fetching variable names in a space. Only SpaceId is required; the
 * optional project, runbook, environment filter and Git ref narrow what is asked for, and the
 * response carries the names as a list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.MessageContracts;

public class GetVariableNamesRequest : IRequest<GetVariableNamesRequest, GetVariableNamesResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Optional]
    public string? Project { get; set; }
    
    [Optional]
    public string? Runbook { get; set; }

    [Optional]
    public string[] ProjectEnvironmentsFilter { get; set; } = Array.Empty<string>();

    [Optional]
    public GitUnknownRef? GitRef { get; set; }
}

public class GetVariableNamesResponse : IResponse
{
    public GetVariableNamesResponse(List<string> variableNames)
    {
        VariableNames = variableNames;
    }
    
    [Required]
    public List<string> VariableNames { get; set; }
}
