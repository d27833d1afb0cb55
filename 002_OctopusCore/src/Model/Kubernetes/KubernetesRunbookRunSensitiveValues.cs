/*
 * Holds the sensitive values recorded for one runbook run's Kubernetes execution. The base class
 * keeps the id, space and values, and this type adds the RunbookRunId for rows whose discriminator
 * is RunbookRun.
 */
using Octopus.Core.Features.Kubernetes;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Kubernetes;

public class KubernetesRunbookRunSensitiveValues : KubernetesExecutionSensitiveValues
{
    public KubernetesRunbookRunSensitiveValues(KubernetesExecutionSensitiveValuesId id,
        SpaceId spaceId,
        SensitiveStringArray sensitiveValues,
        RunbookRunId runbookRunId) : base(id, spaceId, sensitiveValues)
    {
        RunbookRunId = runbookRunId;
    }

    public RunbookRunId RunbookRunId { get; private set; }
}
