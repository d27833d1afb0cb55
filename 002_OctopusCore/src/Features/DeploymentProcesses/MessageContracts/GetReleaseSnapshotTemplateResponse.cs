/*
 * Response message carrying a single release template resource, which is set through its public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.DeploymentProcesses.MessageContracts;

[MessageContract]
public class GetReleaseSnapshotTemplateResponse
{
    protected GetReleaseSnapshotTemplateResponse() { }

    public GetReleaseSnapshotTemplateResponse(ReleaseTemplateResource releaseTemplateResource)
    {
        ReleaseTemplateResource = releaseTemplateResource;
    }

    [Required] public ReleaseTemplateResource ReleaseTemplateResource { get; set; }
}
