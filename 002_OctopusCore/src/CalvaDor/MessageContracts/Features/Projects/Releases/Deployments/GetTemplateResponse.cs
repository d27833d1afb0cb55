/*
 * Wraps one DeploymentTemplateResource as a reply message; outside derived types, only the public
 * constructor can create it.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Wraps the release's deployment template.
/// </summary>
[MessageContract]
public class GetTemplateResponse
{
    protected GetTemplateResponse()
    {
    }

    public GetTemplateResponse(DeploymentTemplateResource deploymentTemplate)
    {
        DeploymentTemplate = deploymentTemplate;
    }

    /// <summary>
    /// Null until assigned when built through the protected constructor.
    /// </summary>
    [Required]
    public DeploymentTemplateResource DeploymentTemplate { get; set; } = null!;
}
