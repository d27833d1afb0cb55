/*
 * Base record for sensitive values gathered during a Kubernetes deployment or runbook run, with
 * one subclass per execution kind, all stored in a single table. The unique constraint covers
 * space, execution type and both execution ids, so it allows one set per execution. Later values
 * are merged into that set with AddSensitiveValues instead of creating a second record.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Features.Kubernetes;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Kubernetes;

[SkipAutomaticAuditing]
[TableAttribute("KubernetesExecutionSensitiveValues")]
[UniqueConstraint("KubernetesExecutionSensitiveValuesUniqueExecution",
    "A set of sensitive values already exists from this Kubernetes Deployment or Runbook Run.",
    nameof(SpaceId), "ExecutionType", "DeploymentId", "RunbookRunId")]
public abstract class KubernetesExecutionSensitiveValues : IId<KubernetesExecutionSensitiveValuesId>, ICanBePersisted, ICanChangeSpace, IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes
{
    protected KubernetesExecutionSensitiveValues(KubernetesExecutionSensitiveValuesId id,
        SpaceId spaceId,
        SensitiveStringArray sensitiveValues)
    {
        Id = id;
        SpaceId = spaceId;
        SensitiveValues = sensitiveValues;
    }

    public KubernetesExecutionSensitiveValuesId Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public SensitiveStringArray SensitiveValues { get; private set; }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Merges in place: the new values are appended and duplicates are dropped, so [a, b] plus [b,
    /// c] gives [a, b, c].
    /// </summary>
    public void AddSensitiveValues(SensitiveStringArray sensitiveValues)
    {
        SensitiveValues = SensitiveValues.Value.Concat(sensitiveValues.Value).Distinct().ToSensitiveStringArray();
    }
}
