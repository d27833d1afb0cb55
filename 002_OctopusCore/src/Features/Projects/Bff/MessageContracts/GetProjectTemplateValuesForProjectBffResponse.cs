/*
 * Response for project template values. It holds a flat array of ProjectTemplateTenantValue, each
 * tied to a tenant and an environment, instead of the grouped tree used for common templates. It
 * also carries total and filtered counts and a missing-values flag with the template parameter ids
 * behind it. Lookups map account, certificate and worker pool ids to names or resources.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetProjectTemplateValuesForProjectBffResponse(
    ProjectTemplateTenantValue[] variables,
    int totalValuesCount,
    int filteredValuesCount,
    bool anyMissingValues,
    ActionTemplateParameterId[] missingValueProjectTemplateIds,
    Dictionary<AccountId, string> accounts,
    Dictionary<CertificateId, string> certificates,
    Dictionary<WorkerPoolId, WorkerPoolResource> workerPools)
{
    [Required]
    public int TotalValuesCount { get; set; } = totalValuesCount;

    [Required]
    public int FilteredValuesCount { get; set; } = filteredValuesCount;

    [Required]
    public bool AnyMissingValues { get; set; } = anyMissingValues;

    [Required]
    public ProjectTemplateTenantValue[] Variables { get; set; } = variables;

    /// <summary>
    /// Typed as ActionTemplateParameterId, whereas the common template response lists its missing
    /// ids as strings.
    /// </summary>
    [Required]
    public ActionTemplateParameterId[] MissingValueProjectTemplateIds { get; set; } = missingValueProjectTemplateIds;

    [Required]
    public Dictionary<AccountId, string> Accounts { get; set; } = accounts;

    [Required]
    public Dictionary<CertificateId, string> Certificates { get; set; } = certificates;

    [Required]
    public Dictionary<WorkerPoolId, WorkerPoolResource> WorkerPools { get; set; } = workerPools;
}
