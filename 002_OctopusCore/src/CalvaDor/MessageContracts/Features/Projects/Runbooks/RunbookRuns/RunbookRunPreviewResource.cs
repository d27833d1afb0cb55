using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// The preview of running a runbook in one environment (and tenant): the steps that would run or be
/// skipped and the form of prompted values, as a deployment preview has them.
/// </summary>
public class RunbookRunPreviewResource : DeploymentPreviewBaseResource
{
}
