/*
 * Lists the built-in server task types by reflecting over every type in the assembly that defines
 * BuiltInTasks and keeping those marked with BuiltInTaskAttribute.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerTasks
{
    public class ListServerTaskTypesRequestHandler : IHandleRequest<ListServerTaskTypesRequest, ListServerTaskTypesResponse>
    {
        public async Task<ListServerTaskTypesResponse> Handle(ListServerTaskTypesRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // Types without the attribute yield null and are dropped; the attribute's Name becomes
            // the resource Id and DisplayName its Name, so the list comes back sorted by display
            // name.
            return new(typeof(BuiltInTasks)
                .Assembly
                .GetTypes()
                .Select(type =>
                    type
                        .GetCustomAttribute<BuiltInTaskAttribute>())
                .Where(x => x != null)
                .Select(x => new TaskTypeResource { Id = x!.Name, Name = x.DisplayName })
                .OrderBy(x => x.Name)
                .ToList());
        }
    }
}
