/*
 * Request and response contracts for a paged listing of scoped common template values. The request
 * extends `TemplateValueFilter` and implements `IRequest` typed with its own response class, which
 * binds the request to the response type. `Skip` and `Take` satisfy `IPaginationRequest` and carry
 * the pagination validator attributes. The response nests data in three levels: library variable
 * set groups hold templates, and templates hold per-tenant scoped values. Beside this nesting, it
 * carries counts, missing-value flags, and dictionaries that map account, certificate and worker
 * pool ids to a string or a `WorkerPoolResource`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Variables;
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
    /// Sits on top of the filter fields inherited from `TemplateValueFilter`, adding the space, the
    /// project, paging and two id filters.
    /// </summary>
    [MessageContract]
    public class GetScopedCommonTemplateValuesForProjectBffRequest : TemplateValueFilter,
        IRequest<GetScopedCommonTemplateValuesForProjectBffRequest, GetScopedCommonTemplateValuesForProjectBffResponse>, IPaginationRequest
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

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
        /// Defaults to an empty array rather than null, so code can enumerate it without a null
        /// check when it is not assigned.
        /// </summary>
        [Optional] public LibraryVariableSetId[] FilterByLibraryVariableSetIds { get; set; } = Array.Empty<LibraryVariableSetId>();

        /// <summary>
        /// Defaults to an empty array when it is not assigned, the same as the library variable set
        /// filter.
        /// </summary>
        [Optional] public DeploymentEnvironmentId[] FilterByEnvironments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        /// <summary>
        /// Defaults to true, so inline editing is on unless it is set to false.
        /// </summary>
        [Optional] public bool UseInlineEditing { get; set; } = true;

        /// <summary>
        /// Sets only the two required ids; `Skip` and `Take` stay at 0 and the filters stay empty
        /// until they are assigned.
        /// </summary>
        public GetScopedCommonTemplateValuesForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        //needed for deserialization
        protected GetScopedCommonTemplateValuesForProjectBffRequest()
        { }
    }

    [MessageContract]
    public class GetScopedCommonTemplateValuesForProjectBffResponse
    {
        /// <summary>
        /// This count and `FilteredValuesCount` are plain integers supplied by the caller; nothing
        /// here derives them from the contents of `VariableSets`.
        /// </summary>
        [Required]
        public int TotalValuesCount { get; set; }

        [Required]
        public int FilteredValuesCount { get; set; }

        [Required]
        public ScopedLibraryVariableSetGroup[] VariableSets { get; set; }

        /// <summary>
        /// Stored separately from `MissingValueLibraryVariableSetIds`; the constructor does not
        /// derive one from the other.
        /// </summary>
        [Required]
        public bool AnyMissingValues { get; set; }

        [Required]
        public string[] MissingValueLibraryVariableSetIds { get; set; }

        /// <summary>
        /// Maps each account id to a string.
        /// </summary>
        [Required]
        public Dictionary<AccountId, string> Accounts { get; set; }

        [Required]
        public Dictionary<CertificateId, string> Certificates { get; set; }

        [Required]
        public Dictionary<WorkerPoolId, WorkerPoolResource> WorkerPools { get; set; }

        /// <summary>
        /// Assigns every argument as given, so the arrays and dictionaries are shared by reference
        /// with the caller.
        /// </summary>
        public GetScopedCommonTemplateValuesForProjectBffResponse(ScopedLibraryVariableSetGroup[] variableSets, int totalValuesCount,
                                                                  int filteredValuesCount, bool anyMissingValues,
                                                                  string[] missingValueLibraryVariableSetIds,
                                                                  Dictionary<AccountId, string> accounts,
                                                                  Dictionary<CertificateId, string> certificates,
                                                                  Dictionary<WorkerPoolId, WorkerPoolResource> workerPools)
        {
            VariableSets = variableSets;
            TotalValuesCount = totalValuesCount;
            FilteredValuesCount = filteredValuesCount;
            AnyMissingValues = anyMissingValues;
            MissingValueLibraryVariableSetIds = missingValueLibraryVariableSetIds;
            Accounts = accounts;
            Certificates = certificates;
            WorkerPools = workerPools;
        }
    }

    /// <summary>
    /// Get-only properties that are set once in the constructor, so a group cannot be reassigned
    /// after it is built.
    /// </summary>
    public class ScopedLibraryVariableSetGroup
    {
        public LibraryVariableSetInfo LibraryVariableSet { get; }
        public TemplateWithScopedValues[] Templates { get; }

        public ScopedLibraryVariableSetGroup(LibraryVariableSetInfo libraryVariableSet, TemplateWithScopedValues[] templates)
        {
            LibraryVariableSet = libraryVariableSet;
            Templates = templates;
        }
    }

    /// <summary>
    /// Pairs one template's info with its array of scoped tenant values.
    /// </summary>
    public class TemplateWithScopedValues
    {
        public CommonTemplateInfo Template { get; }
        public ScopedCommonTemplateTenantValue[] Values { get; }

        public TemplateWithScopedValues(CommonTemplateInfo template, ScopedCommonTemplateTenantValue[] values)
        {
            Template = template;
            Values = values;
        }
    }

    /// <summary>
    /// One tenant value for one template. The tenant id, name and logo link are nullable, so a
    /// value can be held without tenant details.
    /// </summary>
    public class ScopedCommonTemplateTenantValue : IHaveTemplateValue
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

        public ScopedCommonTemplateTenantValue(string templateId,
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
            Scope = scope;
            Id = id;
            ValueStatus = valueStatus;
        }

        /// <summary>
        /// Forwards all nine arguments unchanged, in the same order, to the constructor.
        /// </summary>
        public static ScopedCommonTemplateTenantValue Create(string templateId,
                                                             TenantId? tenantId,
                                                             string? tenantName,
                                                             string? tenantLogoLink,
                                                             bool tenantIsDisabled,
                                                             PropertyValueResource value,
                                                             string valueStatus,
                                                             CommonVariableScope scope,
                                                             string id)
        {
            return new ScopedCommonTemplateTenantValue(templateId, tenantId, tenantName, tenantLogoLink, tenantIsDisabled, value, valueStatus, scope, id);
        }
    }
}
