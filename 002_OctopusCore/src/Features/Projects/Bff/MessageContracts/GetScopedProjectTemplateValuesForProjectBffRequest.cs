/*
 * Request and response contracts for a paged listing of scoped values for project templates,
 * mirroring the common-template pair. The request filters by a single template id and by
 * environments instead of library variable sets. The response implements `IResponse` and keys its
 * entries by a string in a dictionary rather than using an array of groups. Each entry pairs a
 * template summary with per-tenant values. The response also carries counts, missing template ids
 * typed as `ActionTemplateParameterId`, and dictionaries that resolve account, certificate and
 * worker pool ids. Values use get-only properties, while the template summary uses settable ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    /// <summary>
    /// Extends `TemplateValueFilter` and implements `IPaginationRequest`, like the common-template
    /// request, but narrows results by a single template rather than by library variable sets.
    /// </summary>
    [MessageContract]
    public class GetScopedProjectTemplateValuesForProjectBffRequest : TemplateValueFilter,
        IRequest<GetScopedProjectTemplateValuesForProjectBffRequest, GetScopedProjectTemplateValuesForProjectBffResponse>, IPaginationRequest
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// Has no initializer and is not set by the constructor, so it holds its type's default
        /// unless it is assigned.
        /// </summary>
        [Optional]
        public ActionTemplateParameterId FilterByTemplateId { get; set; }

        /// <summary>
        /// Required and not nullable, so it defaults to 0 whenever it is not assigned.
        /// </summary>
        [Required]
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        public int Skip { get; set; }

        [Required]
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        public int Take { get; set; }

        /// <summary>
        /// Defaults to an empty array, not null, so code can enumerate it without a null check.
        /// </summary>
        [Optional] public DeploymentEnvironmentId[] FilterByEnvironments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        /// <summary>
        /// Defaults to true unless it is explicitly set to false.
        /// </summary>
        [Optional] public bool UseInlineEditing { get; set; } = true;

        /// <summary>
        /// Sets only the space and project ids; paging stays at 0 and the filters keep their
        /// defaults.
        /// </summary>
        public GetScopedProjectTemplateValuesForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        //needed for deserialization
        protected GetScopedProjectTemplateValuesForProjectBffRequest()
        { }
    }

    /// <summary>
    /// Implements `IResponse`, which the common-template response does not.
    /// </summary>
    [MessageContract]
    public class GetScopedProjectTemplateValuesForProjectBffResponse: IResponse
    {
        /// <summary>
        /// Both counts are supplied by the caller and are not computed from `Variables`.
        /// </summary>
        [Required]
        public int TotalValuesCount { get; set; }

        [Required]
        public int FilteredValuesCount { get; set; }

        /// <summary>
        /// Maps a string key to one template's summary and its tenant values.
        /// </summary>
        [Required]
        public Dictionary<string, ScopedProjectTemplateWithValues> Variables { get; set; }

        /// <summary>
        /// Set independently of `MissingValueProjectTemplateIds`; neither is derived from the other
        /// here.
        /// </summary>
        [Required]
        public bool AnyMissingValues { get; set; }

        /// <summary>
        /// Uses typed template ids, whereas the common-template response lists its missing ids as
        /// plain strings.
        /// </summary>
        [Required]
        public ActionTemplateParameterId[] MissingValueProjectTemplateIds { get; set; }

        [Required]
        public Dictionary<AccountId, string> Accounts { get; set; }

        [Required]
        public Dictionary<CertificateId, string> Certificates { get; set; }

        [Required]
        public Dictionary<WorkerPoolId, WorkerPoolResource> WorkerPools { get; set; }

        /// <summary>
        /// Stores each argument by reference, with no copying or validation.
        /// </summary>
        public GetScopedProjectTemplateValuesForProjectBffResponse(Dictionary<string, ScopedProjectTemplateWithValues> variables,
                                                                  int totalValuesCount,
                                                                  int filteredValuesCount,
                                                                  bool anyMissingValues,
                                                                  ActionTemplateParameterId[] missingValueProjectTemplateIds,
                                                                  Dictionary<AccountId, string> accounts,
                                                                  Dictionary<CertificateId, string> certificates,
                                                                  Dictionary<WorkerPoolId, WorkerPoolResource> workerPools)
        {
            Variables = variables;
            TotalValuesCount = totalValuesCount;
            FilteredValuesCount = filteredValuesCount;
            AnyMissingValues = anyMissingValues;
            MissingValueProjectTemplateIds = missingValueProjectTemplateIds;
            Accounts = accounts;
            Certificates = certificates;
            WorkerPools = workerPools;
        }
    }
    

    /// <summary>
    /// Get-only pairing of a template summary with its tenant values, fixed at construction.
    /// </summary>
    public class ScopedProjectTemplateWithValues
    {
        public ScopedProjectTemplateInfo Template { get; }
        public ScopedProjectTemplateTenantValue[] Values { get; }

        public ScopedProjectTemplateWithValues(ScopedProjectTemplateInfo template, ScopedProjectTemplateTenantValue[] values)
        {
            Template = template;
            Values = values;
        }
    }

    /// <summary>
    /// Uses settable properties, unlike the get-only value types, so its fields can be changed
    /// after construction.
    /// </summary>
    public class ScopedProjectTemplateInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Nullable, so a template may have no help text.
        /// </summary>
        public string? HelpText { get; set; }
        /// <summary>
        /// Held as the caller's dictionary instance, not a copy.
        /// </summary>
        public IDictionary<string, string> DisplaySettings { get; set; }

        public ScopedProjectTemplateInfo(string id,
                                         string name,
                                         string label,
                                         string? helpText,
                                         IDictionary<string, string> displaySettings)
        {
            Id = id;
            Name = name;
            Label = label;
            HelpText = helpText;
            DisplaySettings = displaySettings;
        }
    }

    /// <summary>
    /// Carries the same fields as `ScopedCommonTemplateTenantValue`, including a
    /// `CommonVariableScope` for `Scope`.
    /// </summary>
    public class ScopedProjectTemplateTenantValue : IHaveTemplateValue
    {
        public string TemplateId { get; }
        public TenantId? TenantId { get; }
        public string? TenantName { get; }
        public string? TenantLogoLink { get; }
        public bool TenantIsDisabled { get; }
        public PropertyValueResource Value { get; }
        public string ValueStatus { get; }
        public CommonVariableScope Scope { get; }
        /// <summary>
        /// A separate string identifier, distinct from `TemplateId`.
        /// </summary>
        public string Id { get; }

        public ScopedProjectTemplateTenantValue(string templateId,
                                               TenantId? tenantId,
                                               string? tenantName,
                                               string? tenantLogoLink,
                                               bool tenantIsDisabled,
                                               PropertyValueResource value,
                                               string valueStatus,
                                               CommonVariableScope scope, string id)
        {
            TemplateId = templateId;
            TenantId = tenantId;
            TenantName = tenantName;
            TenantLogoLink = tenantLogoLink;
            TenantIsDisabled = tenantIsDisabled;
            Value = value;
            ValueStatus = valueStatus;
            Scope = scope;
            Id = id;
        }

        /// <summary>
        /// Passes all nine arguments straight to the constructor in the same order.
        /// </summary>
        public static ScopedProjectTemplateTenantValue Create(string templateId,
                                                             TenantId? tenantId,
                                                             string? tenantName,
                                                             string? tenantLogoLink,
                                                             bool tenantIsDisabled,
                                                             PropertyValueResource value,
                                                             string valueStatus,
                                                             CommonVariableScope scope,
                                                             string id)
        {
            return new ScopedProjectTemplateTenantValue(templateId, tenantId, tenantName, tenantLogoLink, tenantIsDisabled, value, valueStatus, scope, id);
        }
    }
}
