/*
 * Request for the deployments XML report: a required space plus optional start-time and
 * completed-time ranges and optional project and environment filters. The handler does not apply
 * any filter left null, and range ends that are set are inclusive.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Reporting.MessageContracts;

[MessageContract]
public class GetDeploymentsXmlReportRequest : IRequest<GetDeploymentsXmlReportRequest, GetDeploymentsXmlReportResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; }

    [Optional]
    public DateTimeOffset? FromStartTime { get; set; }

    [Optional]
    public DateTimeOffset? ToStartTime { get; set; }

    [Optional]
    public DateTimeOffset? FromCompletedTime { get; set; }

    [Optional]
    public DateTimeOffset? ToCompletedTime { get; set; }

    /// <summary>
    /// ProjectId and EnvironmentId each match by equality with one value.
    /// </summary>
    [Optional]
    public ProjectId ProjectId { get; set; }

    [Optional]
    public DeploymentEnvironmentId EnvironmentId { get; set; }

    public GetDeploymentsXmlReportRequest()
    {
    }
}
