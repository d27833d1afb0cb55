/*
 * Serves a project's variable set either from the database or from a Git reference, through one
 * shared loading path. Each request kind turns its input into a variable set identifier, then
 * HandleInternal loads the set, maps it to a resource and rectifies it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Variables;

public class GetProjectVariableSetRequestHandler(
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    ICreateVariableSetResourceFromVariableSet variableSetResourceCreator,
    IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore, 
    IVariableRectifier variableRectifier,
    IGitRefResolver gitRefResolver)
    : IHandleRequest<GetProjectVariableSetInDatabaseRequest, GetProjectVariableSetInDatabaseResponse>,
        IHandleRequest<GetProjectVariableSetInGitRequest, GetProjectVariableSetInGitResponse>
{
    public async Task<GetProjectVariableSetInDatabaseResponse> Handle(
        GetProjectVariableSetInDatabaseRequest request,
        CancellationToken cancellationToken)
    {
        // The database variant needs no project lookup: the set id is derived from the project id
        // alone.
        var variableSetId = VariableSetDatabaseId.DeriveFromProjectId(request.ProjectId);
        return new GetProjectVariableSetInDatabaseResponse(await HandleInternal(variableSetId, cancellationToken));
    }

    public async Task<GetProjectVariableSetInGitResponse> Handle(GetProjectVariableSetInGitRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // A project still stored in the database is rejected on the Git route before any Git
        // reference is resolved.
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The requested reference goes through the resolver first, and the resolved value, not the
        // raw request value, keys the variable set.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        var variableSetId = new VariableSetGitId(request.ProjectId, gitRef);
        return new GetProjectVariableSetInGitResponse(await HandleInternal(variableSetId, cancellationToken));
    }
    
    /// <summary>
    /// Rectify runs after mapping, on the resource with the model alongside, and the resource is
    /// returned as Rectify left it.
    /// </summary>
    private async Task<ProjectVariablesResource> HandleInternal(VariableSetIdentifier variableSetId, CancellationToken cancellationToken)
    {
        var variableSet = await projectVariablesDocumentStore.GetAsync(variableSetId, cancellationToken);
        var variableSetResource = variableSetResourceCreator.Create(variableSet);
        await variableRectifier.Rectify(variableSetResource, variableSet, cancellationToken);
        return variableSetResource;
    }
}
