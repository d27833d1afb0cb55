/*
 * Serves deployment summary requests using a read-only deployment store and a query executor. Its
 * static helper reads one JSON property of one stored document inside SQL Server with OPENJSON, so
 * only that value comes back and not the whole document.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Data.Model;

namespace Octopus.Core.Features.Deployments;

public partial class GetDeploymentSummaryBffRequestHandler : IHandleRequest<GetDeploymentSummaryBffRequest, GetDeploymentSummaryBffResponse>
{
    /// <summary>
    /// SQL Server JSON path where $ is the document root, so this names the top-level
    /// ChangesMarkdown property.
    /// </summary>
    private const string ChangesMarkdownPath = "$.ChangesMarkdown";
    private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Deployment, DeploymentId> deployments;
    private readonly IOctopusQueryExecutor queryExecutor;

    public GetDeploymentSummaryBffRequestHandler(IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Deployment, DeploymentId> deployments,
        IOctopusQueryExecutor queryExecutor)
    {
        this.deployments = deployments;
        this.queryExecutor = queryExecutor;
    }

    static async Task<string?> GetLargeJsonValue<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, TKey id, string jsonPath, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        var sql = $"SELECT j.value FROM [{TableName.For<TDocument>()}] d cross apply OPENJSON(d.JSON) WITH (value NVARCHAR(MAX) '{jsonPath}') AS j WHERE Id = @id";
        return await queryExecutor.DbContext.Database.ExecuteScalarAsync<string?>(sql, cancellationToken, new CommandParameterValues { { "id", id } });
    }
}
