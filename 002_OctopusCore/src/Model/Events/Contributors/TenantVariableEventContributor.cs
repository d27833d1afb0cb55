/*
 * Builds audit events for the creation, change and deletion of a tenant's variable value, with
 * readable names for the variable template and the tenant. Each of the three overrides awaits the
 * template-name lookup and then the tenant-name lookup. It then yields one event builder whose
 * message links to the tenant and which also relates to the template id and the value's own id.
 * Both lookups fall back to raw ids when no name is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Events.Contributors;

public class TenantVariableEventContributor : DefaultEventContributor<TenantVariable, string>
{
    /// <summary>
    /// Read-only stores used only to resolve names for the event message: tenants, then projects or
    /// library variable sets, which own templates.
    /// </summary>
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;

    public TenantVariableEventContributor(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
                                          IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                          IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore)
    {
        this.tenantDocumentStore = tenantDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
    }

    public override async IAsyncEnumerable<EventBuilder> Created(TenantVariable document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var templateName = await GetTemplateNameOrId(document, cancellationToken);
        var tenantName = await GetTenantNameOrId(document.TenantId, cancellationToken);

        yield return Event.Build(EventCategory.Created, document.SpaceId)
                          .Append($"Variable value for {templateName} for ")
                          .AppendReference(tenantName, document.TenantId)
                          .Append(" was created")
                          .AlsoRelatesTo(document.VariableTemplateId)
                          .AlsoRelatesTo(document.Id);
    }

    public override async IAsyncEnumerable<EventBuilder> Modified(TenantVariable fromDocument, TenantVariable toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var templateName = await GetTemplateNameOrId(toDocument, cancellationToken);
        var tenantName = await GetTenantNameOrId(toDocument.TenantId, cancellationToken);

        yield return Event.Build(EventCategory.Modified, toDocument.SpaceId)
                          .Append($"Variable value {templateName} for ")
                          .AppendReference(tenantName, toDocument.TenantId)
                          .Append(" was changed")
                          .AlsoRelatesTo(toDocument.VariableTemplateId)
                          .AlsoRelatesTo(toDocument.Id);
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(TenantVariable document, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var templateName = await GetTemplateNameOrId(document, cancellationToken);
        var tenantName = await GetTenantNameOrId(document.TenantId, cancellationToken);

        yield return Event.Build(EventCategory.Deleted, document.SpaceId)
                          .Append($"Variable value for {templateName} for ")
                          .AppendReference(tenantName, document.TenantId)
                          .Append(" was deleted")
                          .AlsoRelatesTo(document.VariableTemplateId)
                          .AlsoRelatesTo(document.Id);
    }

    /// <summary>
    /// A Project owner is looked up among projects, and any other owner type among library variable
    /// sets. The template is matched by VariableTemplateId within that owner's Templates. If no
    /// template matches, or the match has a null name, the id itself is returned. For example, a
    /// template id "T-1" missing from the owner gives "T-1" in the message.
    /// </summary>
    async Task<string> GetTemplateNameOrId(TenantVariable document, CancellationToken cancellationToken) =>
        (document.OwnerType == TenantVariableSetOwnerType.Project
            ? (await projectDocumentStore.GetAsync(document.OwnerId, cancellationToken)).Templates.FirstOrDefault(t => t.Id == document.VariableTemplateId)?.Name
            : (await libraryVariableSetDocumentStore.GetAsync(document.OwnerId, cancellationToken)).Templates.FirstOrDefault(t => t.Id == document.VariableTemplateId)?.Name) ?? document.VariableTemplateId;

    /// <summary>
    /// GetOrNullAsync yields null for an unknown tenant, and the null-conditional then falls
    /// through to the raw id. A deleted tenant's events therefore still render, showing the id
    /// instead of a name.
    /// </summary>
    async Task<string> GetTenantNameOrId(TenantId tenantId, CancellationToken cancellationToken) =>
        (await tenantDocumentStore.GetOrNullAsync(tenantId.Value, cancellationToken))?.Name ?? tenantId.Value;
}
