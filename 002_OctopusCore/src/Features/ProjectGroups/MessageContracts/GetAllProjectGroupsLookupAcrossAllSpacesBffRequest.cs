/*
 * Request contract for the cross-space project group lookup, with optional ids and an optional
 * space to include or exclude.
 */
using System;
using System.ComponentModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts
{
    [MessageContract, Experimental]
    public class GetAllProjectGroupsLookupAcrossAllSpacesBffRequest :
        IRequest<GetAllProjectGroupsLookupAcrossAllSpacesBffRequest, GetAllProjectGroupsLookupAcrossAllSpacesBffResponse>
    {
        [Optional]
        [Description("A set of Project Group IDs to retrieve Project Groups for")]
        public string[] Ids { get; set; } = Array.Empty<string>();

        [Optional]
        [Description("Filter results to projects groups in space")]
        public string FilterBySpace { get; set; }

        [Optional]
        [Description("Filter results to projects group not in space")]
        public string FilterByExcludedSpace { get; set; }
    }
}
