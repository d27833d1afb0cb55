/*
 * Applies a partial update to one node: loads it by key, copies in only the settings the command
 * supplies, saves it and returns the updated node as a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CalvaDorNodes.Mapping;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CalvaDorNodes;

public class ModifyCalvaDorNodeCommandHandler : IHandleCommand<ModifyCalvaDorNodeCommand, ModifyCalvaDorNodeResponse>
{
    readonly IDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore;

    public ModifyCalvaDorNodeCommandHandler(IDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore)
    {
        this.calvaDorNodeDocumentStore = calvaDorNodeDocumentStore;
    }

    public async Task<ModifyCalvaDorNodeResponse> Handle(ModifyCalvaDorNodeCommand command, CancellationToken cancellationToken)
    {
        var node = await calvaDorNodeDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        // Mapping must follow the load and precede Update, since the same node object is changed
        // and then written back.
        MapCommandToCalvaDorNode(command, node);
        await calvaDorNodeDocumentStore.Update(node, cancellationToken);
        return new ModifyCalvaDorNodeResponse(node.ToCalvaDorNodeResource());
    }

    /// <summary>
    /// A null setting means leave it unchanged; for example MaxConcurrentTasks 5 with
    /// IsInMaintenanceMode null sets the limit to 5 and keeps the current maintenance flag.
    /// </summary>
    void MapCommandToCalvaDorNode(ModifyCalvaDorNodeCommand command, CalvaDorNode node)
    {
        if (command.MaxConcurrentTasks.HasValue)
        {
            node.MaxConcurrentTasks = command.MaxConcurrentTasks.Value;
        }

        if (command.IsInMaintenanceMode.HasValue)
        {
            node.IsInMaintenanceMode = command.IsInMaintenanceMode.Value;
        }
    }
}
