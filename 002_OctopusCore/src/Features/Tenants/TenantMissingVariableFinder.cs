/*
 * Finds tenant variable templates that have no usable value for chosen tenants, projects and
 * environments, and streams them back. It runs fixed T-SQL through the EF Core database facade and
 * reads the rows by position: 0 owner type, 1 tenant id, 2 owner id, 3 environment id or ids, 4
 * template id. Templates come from the JSON of each project and of each library variable set
 * linked to it. A template is reported only when neither its environment-scoped nor its unscoped
 * tenant variable holds a value. Every method builds the same three id table parameters and then
 * opens a reader on one of four queries.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

/// <summary>
/// Holds no state besides the injected provider; each call gets its own executor and reader.
/// </summary>
internal sealed class TenantMissingVariableFinder : ITenantMissingVariableFinder
{
    /// <summary>
    /// Two branches joined by UNION ALL. The Project branch expands each tenant's linked
    /// environment ids with OPENJSON and reads the project's Templates array. It gives one row per
    /// tenant, project, environment and template. A template passes when it has no default:
    /// DefaultValue is null or empty, and DefaultValueJSON is null, so no object or array default
    /// exists. Its scoped variable for that environment and its unscoped variable must each be
    /// absent, or have a Value that OPENJSON reports as JSON null (type 0) or as an empty string
    /// (type 1). The LVS branch does the same for templates of library variable sets linked to the
    /// project. Its GROUP BY belongs only to that branch and collapses environments, which is why
    /// it returns NULL as the environment. So a set template is listed once if it is blank in at
    /// least one selected environment. Example: blank in Environments-1 but set in Environments-2
    /// gives one LVS row with a NULL environment.
    /// </summary>
    private const string SqlQuery = @"
SELECT      'Project' AS [OwnerType], t.[Id] AS [TenantId], p.[Id] AS [OwnerId], e.[Id] AS [EnvironmentId], tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
CROSS APPLY OPENJSON(p.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON p.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND p.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL -- template has no default value
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no scoped var with value or scoped var is blank
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no unscoped var with value or unscoped var is blank

UNION ALL

SELECT      'LVS' AS [OwnerType], t.[Id], lvs.[Id], NULL, tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  [dbo].[ProjectLibraryVariableSet] AS plvs ON p.[Id] = plvs.[ProjectId]
INNER JOIN  [dbo].[LibraryVariableSet] AS lvs ON plvs.[LibraryVariableSetId] = lvs.[Id]
CROSS APPLY OPENJSON(lvs.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON lvs.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND lvs.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL -- template has no default value
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no scoped var with value or scoped var is blank
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no unscoped var with value or unscoped var is blank
GROUP BY    t.[Id], lvs.[Id], tmp.[TemplateId]";

    /// <summary>
    /// Same joins and filters as SqlQuery, but each branch is cut to TOP(1) with no ORDER BY. The
    /// result has at most two arbitrary rows and only tells whether any match exists.
    /// </summary>
    private const string AnySqlQuery = @"
SELECT TOP(1)     'Project' AS [OwnerType], t.[Id] AS [TenantId], p.[Id] AS [OwnerId], e.[Id] AS [EnvironmentId], tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
CROSS APPLY OPENJSON(p.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON p.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND p.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL -- template has no default value
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no scoped var with value or scoped var is blank
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no unscoped var with value or unscoped var is blank

UNION ALL

SELECT TOP(1)      'LVS' AS [OwnerType], t.[Id], lvs.[Id], NULL, tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  [dbo].[ProjectLibraryVariableSet] AS plvs ON p.[Id] = plvs.[ProjectId]
INNER JOIN  [dbo].[LibraryVariableSet] AS lvs ON plvs.[LibraryVariableSetId] = lvs.[Id]
CROSS APPLY OPENJSON(lvs.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON lvs.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND lvs.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL -- template has no default value
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no scoped var with value or scoped var is blank
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0))) -- no unscoped var with value or unscoped var is blank
GROUP BY    t.[Id], lvs.[Id], tmp.[TemplateId]";

    private const string MissingCommonVariablesSqlQuery = @"
SELECT      'LVS' AS [OwnerType], t.[Id] AS [TenantId], lvs.[Id] AS [OwnerId], STRING_AGG(e.[Id], ',') AS [EnvironmentId], tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
INNER JOIN  [dbo].[ProjectLibraryVariableSet] AS plvs ON p.[Id] = plvs.[ProjectId]
INNER JOIN  [dbo].[LibraryVariableSet] AS lvs ON plvs.[LibraryVariableSetId] = lvs.[Id]
CROSS APPLY OPENJSON(lvs.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON lvs.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND lvs.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (@includeWithDefaults = 1 OR ((tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL))
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0)))
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0)))
GROUP BY    t.[Id], lvs.[Id], tmp.[TemplateId]
";

    // language=SQL
    private const string MissingProjectVariablesSqlQuery = @"
SELECT      'Project' AS [OwnerType], t.[Id] AS [TenantId], p.[Id] AS [OwnerId], STRING_AGG(e.[Id], ',') AS [EnvironmentId], tmp.[TemplateId]
FROM        [dbo].[Tenant] AS t
INNER JOIN  [dbo].[TenantProjectEnvironments] as tpes on tpes.TenantId = t.Id
CROSS APPLY OPENJSON(tpes.[DeploymentEnvironmentIds]) AS linkedEnvironments
INNER JOIN  [dbo].[Project] AS p ON tpes.[ProjectId] = p.[Id] COLLATE Latin1_General_CI_AS
INNER JOIN  [dbo].[DeploymentEnvironment] AS e ON linkedEnvironments.[value] = e.[Id]
INNER JOIN  @environmentIds AS eid ON e.[Id] = eid.[ParameterValue]
INNER JOIN  @projectIds AS pid ON p.[Id] = pid.[ParameterValue]
INNER JOIN  @tenantIds AS tid ON t.[Id] = tid.[ParameterValue]
CROSS APPLY OPENJSON(p.[JSON], '$.Templates') WITH ([TemplateId] nvarchar(100) '$.Id', [DefaultValue] nvarchar(max) '$.DefaultValue', [DefaultValueJSON] nvarchar(max) '$.DefaultValue' AS JSON) AS tmp
LEFT JOIN   [dbo].[TenantVariableScope] AS scopedTvs
    ON p.[Id] = scopedTvs.[OwnerId]
    AND tmp.[TemplateId] = scopedTvs.[VariableTemplateId]
    AND t.[Id] = scopedTvs.[TenantId]
    AND e.[Id] = scopedTvs.[EnvironmentId]
LEFT JOIN   [dbo].[TenantVariable] AS scopedVar
    ON scopedTvs.[TenantVariableId] = scopedVar.[Id]
    AND scopedVar.[IsScoped] = 1
LEFT JOIN   [dbo].[TenantVariable] AS unscopedVar
    ON t.[Id] = unscopedVar.[TenantId]
    AND p.[Id] = unscopedVar.[OwnerId]
    AND tmp.[TemplateId] = unscopedVar.[VariableTemplateId]
    AND unscopedVar.[IsScoped] = 0
WHERE       (@includeWithDefaults = 1 OR ((tmp.[DefaultValue] IS NULL OR DATALENGTH(tmp.[DefaultValue]) = 0) AND tmp.[DefaultValueJSON] IS NULL))
AND         (scopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(scopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0)))
AND         (unscopedVar.[Id] IS NULL OR EXISTS(SELECT 1 FROM OPENJSON(unscopedVar.[JSON], '$') WHERE ([key] = 'Value' AND [type] = 1 AND DATALENGTH([value]) = 0) OR ([key] = 'Value' AND [type] = 0)))
GROUP BY    t.[Id], p.[Id], tmp.[TemplateId]
";

    /// <summary>
    /// The source of the executor whose DbContext runs the raw SQL; it is fetched again on every
    /// call.
    /// </summary>
    private readonly IQueryExecutorProvider queryExecutorProvider;

    public TenantMissingVariableFinder(IQueryExecutorProvider queryExecutorProvider)
    {
        this.queryExecutorProvider = queryExecutorProvider;
    }

    /// <summary>
    /// Streams rows of SqlQuery as MissingTenantVariable values. Because of EnumeratorCancellation,
    /// a token passed to GetAsyncEnumerator flows into cancellationToken. The query only starts
    /// when enumeration begins.
    /// </summary>
    public async IAsyncEnumerable<MissingTenantVariable> Find(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
        )
    {
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        // Each collection becomes a table parameter that the query inner-joins on ParameterValue.
        // If any of the three collections is empty, no rows match and nothing is yielded.
        var parameters = new CommandParameterValues()
            .AddIdTable("@tenantIds", tenantIds.Select(x => x.Value))
            .AddIdTable("@environmentIds", environmentIds.Select(x => x.Value))
            .AddIdTable("@projectIds", projectIds.Select(x => x.Value));

        // The ten-minute TimeSpan is passed to the reader call. The await using disposes the
        // reader when the loop ends or when the caller stops enumerating early.
        await using var reader = await queryExecutor.DbContext.Database.ExecuteReaderAsync(SqlQuery, cancellationToken, parameters, TimeSpan.FromMinutes(10));

        // Each read yields right away, so the reader stays open while the caller processes rows.
        while (await reader.ReadAsync(cancellationToken))
        {
            var tenantId = reader.GetString(1).ToTenantId();
            // Despite its name, this holds column 2, the OwnerId: a project id on Project rows, a
            // library variable set id on LVS rows.
            var templateId = reader.GetString(2);
            DeploymentEnvironmentId? environmentId;
            // LVS rows carry a NULL environment because that branch groups environments away.
            // Calling GetString on that NULL would throw, so it is checked first.
            if (await reader.IsDBNullAsync(3, cancellationToken))
            {
                environmentId = null;
            }
            else
            {
                environmentId = reader.GetString(3).ToDeploymentEnvironmentId();
            }

            // Column 4, the template id, is the fourth argument. The last argument is true only
            // for rows from the Project branch, matched case-insensitively against column 0.
            yield return new MissingTenantVariable(tenantId, templateId, environmentId, reader.GetString(4), reader.GetString(0).Equals("Project", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Runs AnySqlQuery with the same three id table parameters as Find. It answers whether Find
    /// would return any row without streaming them all.
    /// </summary>
    public async Task<bool> ContainsAny(ReferenceCollection<TenantId> tenantIds, ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds, CancellationToken cancellationToken)
    {
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        var parameters = new CommandParameterValues()
            .AddIdTable("@tenantIds", tenantIds.Select(x => x.Value))
            .AddIdTable("@environmentIds", environmentIds.Select(x => x.Value))
            .AddIdTable("@projectIds", projectIds.Select(x => x.Value));

        await using var reader = await queryExecutor.DbContext.Database.ExecuteReaderAsync(AnySqlQuery,
            cancellationToken, parameters, TimeSpan.FromMinutes(10));

        // True when the first read finds a row. With an empty id collection no rows exist, so the
        // result is false.
        return await reader.ReadAsync(cancellationToken);
    }

    /// <summary>
    /// Lists library variable set templates that lack values. Each result carries every selected
    /// environment where the value is blank. With includeVariablesWithDefaults left at true,
    /// templates that have defaults are included as well.
    /// </summary>
    public async IAsyncEnumerable<MissingTenantVariableV2> FindMissingCommonVariables(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken,
        bool includeVariablesWithDefaults = true)
    {
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        var parameters = new CommandParameterValues()
            .AddIdTable("@tenantIds", tenantIds.Select(x => x.Value))
            .AddIdTable("@environmentIds", environmentIds.Select(x => x.Value))
            .AddIdTable("@projectIds", projectIds.Select(x => x.Value));
        // The query compares this parameter with 1, so the bool is sent as 1 or 0.
        parameters.Add("@includeWithDefaults", includeVariablesWithDefaults ? 1 : 0);

        await using var reader = await queryExecutor.DbContext.Database.ExecuteReaderAsync(MissingCommonVariablesSqlQuery, cancellationToken, parameters, TimeSpan.FromMinutes(10));

        while (await reader.ReadAsync(cancellationToken))
        {
            // Column 3 is the STRING_AGG list. For example, "Environments-1,Environments-2" splits
            // into two environment ids. A NULL column becomes an empty string instead of calling
            // GetString on it, which would throw. The false flag marks rows owned by a library
            // variable set.
            yield return new MissingTenantVariableV2(
                reader.GetString(1).ToTenantId(),
                reader.GetString(2),
                (await reader.IsDBNullAsync(3, cancellationToken) ? string.Empty : reader.GetString(3)).Split(',').Select(id => id.ToDeploymentEnvironmentId()).ToArray(),
                reader.GetString(4),
                false);
        }
    }

    /// <summary>
    /// Mirrors FindMissingCommonVariables but runs MissingProjectVariablesSqlQuery. That query
    /// reads the project's own templates and groups by tenant, project and template, so each result
    /// lists the blank environments for one project template.
    /// </summary>
    public async IAsyncEnumerable<MissingTenantVariableV2> FindMissingProjectVariables(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken,
        bool includeVariablesWithDefaults = true)
    {
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        var parameters = new CommandParameterValues()
            .AddIdTable("@tenantIds", tenantIds.Select(x => x.Value))
            .AddIdTable("@environmentIds", environmentIds.Select(x => x.Value))
            .AddIdTable("@projectIds", projectIds.Select(x => x.Value));
        // Sent as 1 or 0; 1 skips the query's no-default filter, so templates with defaults are
        // also reported.
        parameters.Add("@includeWithDefaults", includeVariablesWithDefaults ? 1 : 0);

        await using var reader = await queryExecutor.DbContext.Database.ExecuteReaderAsync(MissingProjectVariablesSqlQuery, cancellationToken, parameters, TimeSpan.FromMinutes(10));

        while (await reader.ReadAsync(cancellationToken))
        {
            // Same column mapping as the common-variable reader. The true flag marks rows owned by
            // a project.
            yield return new MissingTenantVariableV2(
                reader.GetString(1).ToTenantId(),
                reader.GetString(2),
                (await reader.IsDBNullAsync(3, cancellationToken) ? string.Empty : reader.GetString(3)).Split(',').Select(id => id.ToDeploymentEnvironmentId()).ToArray(),
                reader.GetString(4),
                true);
        }
    }
}
