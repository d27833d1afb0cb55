/*
 * Carries a request to preview runs of one runbook in a project within a space, with one
 * DeploymentPreviewRequest per preview wanted. IncludeDisabledSteps is a non-nullable bool, so it
 * always holds a definite value.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Runbooks.MessageContracts;

public interface IGetRunbookRunPreviewsInRequest
{
    SpaceId SpaceId { get; set; }
    ProjectId ProjectId { get; set; }
    RunbookId RunbookId { get; set; }
    List<DeploymentPreviewRequest> DeploymentPreviews { get; set; }
    public bool IncludeDisabledSteps { get; set; }
}
