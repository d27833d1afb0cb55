/*
 * Applies an edit to an existing ArgoCD gateway. It first loads and validates the requested
 * environments, and any validation failure raises an exception before the gateway is changed. If
 * validation passes, it sets the name and web UI URI, replaces the environment set, saves the
 * gateway, and returns it mapped to its resource form.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class UpdateArgoCDGatewayCommandHandler(IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore,
                                                IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsDocumentStore) : IHandleCommand<UpdateArgoCDGatewayCommand, UpdateArgoCDGatewayResponse>
{
    /// <summary>
    /// Keeps the environment store from the constructor parameter; it is used for the environment
    /// lookup in Handle.
    /// </summary>
    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsStore = environmentsDocumentStore;

    public async Task<UpdateArgoCDGatewayResponse> Handle(UpdateArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        // The gateway is loaded before the environments are validated, so it is fetched even when
        // validation then fails.
        var gateway = await documentStore.GetAsync(command.Id, cancellationToken);
        // Each environment id is converted to its id-or-slug form before lookup. The property name
        // is passed along so a validation error can name the offending field.
        var loadResult = await ArgoCDGatewayRelatedDocumentLoaders.LoadAndValidateEnvironments(environmentsStore,
                                                                                               command.EnvironmentIds.Select(id => id.ToDeploymentEnvironmentIdOrSlug())
                                                                                                      .ToArray(),
                                                                                               nameof(command.EnvironmentIds),
                                                                                               cancellationToken);

        var (environments, validationResult) = loadResult;
        // A validation result is wrapped in a DomainValidationException, so nothing is changed or
        // saved.
        if (validationResult is not null)
            throw new DomainValidationException(new FluentValidation.Results.ValidationResult(new[] { validationResult }));

        gateway.ChangeName(command.Name);
        gateway.ChangeWebUIUri(command.WebUIUri);
        // Clearing before adding replaces the set wholesale: a gateway with A and B, given B and
        // C, ends with just B and C.
        gateway.ClearEnvironments();
        gateway.AddEnvironments(environments);
        await documentStore.Update(gateway, cancellationToken);

        return new UpdateArgoCDGatewayResponse(gateway.ToArgoCDGatewayResource());
    }
}
