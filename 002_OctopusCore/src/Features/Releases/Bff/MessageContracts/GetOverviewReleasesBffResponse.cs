/*
 * Holds the viewable overview releases, newest first, in the required Releases array, which is
 * empty when no release is found or allowed.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases.Bff.MessageContracts;

[MessageContract]
public class GetOverviewReleasesBffResponse
{
    protected GetOverviewReleasesBffResponse()
    {
    }
    
    public GetOverviewReleasesBffResponse(OverviewReleaseBff[] releases)
    {
        Releases = releases;
    }
    
    [Required] public OverviewReleaseBff[] Releases { get; set; }
}
