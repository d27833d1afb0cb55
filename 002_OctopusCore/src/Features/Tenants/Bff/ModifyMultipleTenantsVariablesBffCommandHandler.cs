/*
 * Applies variable changes to several tenants by turning each entry into a
 * ModifyVariablesByTenantIdCommand and sending it through the mediator one at a time. The result
 * variables are collected in input order and returned together.
 */
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff;

public class ModifyMultipleTenantsVariablesBffCommandHandler : IHandleCommand<ModifyMultipleTenantsVariablesBffCommand, ModifyMultipleTenantsVariablesBffResponse>
{
    readonly IMediator mediator;

    public ModifyMultipleTenantsVariablesBffCommandHandler(IDocumentStore<TenantVariable, string> tenantVariableDocumentStore, IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ModifyMultipleTenantsVariablesBffResponse> Handle(ModifyMultipleTenantsVariablesBffCommand command, CancellationToken cancellationToken)
    {
        var results = new List<TenantVariableResource>();

        // Commands are awaited in sequence. If one throws, the loop stops, and commands already
        // sent are not undone here.
        foreach (var request in command.TenantVariablesToModify)
        {
            // Each command takes the tenant id and concurrency token from its entry and the space
            // id from the outer command.
            var modifyTenantVariableCommand = new ModifyVariablesByTenantIdCommand(request.Id, command.SpaceId)
            {
                ConcurrencyToken = request.ConcurrencyToken,
                LibraryVariables = request.LibraryVariables,
                ProjectVariables = request.ProjectVariables,
                TenantName = request.TenantName
            };
            var tenantVariableResult = await mediator.Do(modifyTenantVariableCommand, cancellationToken);
            // Results keep the same order as TenantVariablesToModify, so position i in the
            // response matches entry i.
            results.Add(tenantVariableResult.TenantVariables);
        }

        // An empty TenantVariablesToModify yields an empty array.
        return new ModifyMultipleTenantsVariablesBffResponse(results.ToArray());
    }
}
