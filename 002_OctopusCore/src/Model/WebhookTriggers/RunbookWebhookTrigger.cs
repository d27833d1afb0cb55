/*
 * Stores a webhook trigger that targets a runbook in a project, optionally scoped to environments
 * and tenants. It is mapped to its own table, and the configuration class sets
 * table-per-concrete-type mapping with DataVersion as the row version. Space, name and secret are
 * held by the WebhookTrigger base.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WebhookTriggers;

namespace Octopus.Core.Model.WebhookTriggers;

[Table("RunbookWebhookTrigger")]
public class RunbookWebhookTrigger : WebhookTrigger, IDocument<RunbookWebhookTriggerId>
{
    /// <summary>
    /// Starts as an empty collection, so a new trigger has no environment scope until ChangeScope
    /// runs.
    /// </summary>
    public ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds
    {
        get;
        protected set;
    } = ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<DeploymentEnvironmentId>();

    public ReadOnlyReferenceCollection<TenantId> TenantIds { get; protected set; } = ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<TenantId>();

    /// <summary>
    /// Builds the trigger straight from project and runbook IDs, without loading the Project and
    /// Runbook objects.
    /// </summary>
    private RunbookWebhookTrigger(RunbookWebhookTriggerId id, SpaceId spaceId, string name,
        SensitiveString secret, ProjectId projectId, string runbookId) : base(spaceId, name, secret)
    {
        Id = id;
        ProjectId = projectId;
        RunbookId = runbookId;
    }

    public RunbookWebhookTrigger(RunbookWebhookTriggerId id, SpaceId spaceId, string name,
        SensitiveString secret, Project project, Runbook runbook) : base(spaceId, name, secret)
    {
        Id = id;
        // Converts the project's ID to a ProjectId and the runbook's ID to its legacy string form,
        // which RunbookId stores.
        ProjectId = project.Id.ToProjectId();
        RunbookId = runbook.Id.ToLegacyStringId();
    }

    public RunbookWebhookTriggerId Id { get; private set; }

    public ProjectId ProjectId { get; protected set; }

    public string RunbookId { get; protected set; }

    /// <summary>
    /// Replaces both scopes outright instead of merging them; passing empty collections clears the
    /// environment and tenant scope.
    /// </summary>
    public void ChangeScope(IReadOnlyCollection<DeploymentEnvironmentBase> environments, IReadOnlyCollection<Tenant> tenants)
    {
        EnvironmentIds = new ReadOnlyReferenceCollection<DeploymentEnvironmentId>(environments.Select(e => e.Id.ToDeploymentEnvironmentId()));
        TenantIds = new ReadOnlyReferenceCollection<TenantId>(tenants.Select(t => t.Id.ToTenantId()));
    }
}

public class RunbookWebhookTriggerEntityTypeConfiguration : IEntityTypeConfiguration<RunbookWebhookTrigger>
{
    public void Configure(EntityTypeBuilder<RunbookWebhookTrigger> builder)
    {
        // Table-per-concrete-type mapping gives this derived type its own table holding all of its
        // columns.
        builder.UseTpcMappingStrategy();

        builder.Property(t => t.DataVersion).IsRowVersion();
    }
}
