/*
 * Builds the interruption DTOs for one server task. It reads every interruption whose task id
 * matches, except the user-preference kind, and maps each to a DTO. When an interruption names a
 * responsible user who can be loaded, it adds the mapped user to the DTO. Interruptions and users
 * come from two read-only document stores passed to the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;
using static Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromInterruptionToExecutionsInterruptionDto;
using static Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromUserToExecutionsUserDto;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.ServerTasks
{
    public class InterruptionDtoRepository : IInterruptionDtoRepository
    {
        readonly IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;

        public InterruptionDtoRepository(IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore, IReadOnlyDocumentStore<User, UserId> userDocumentStore)
        {
            this.interruptionDocumentStore = interruptionDocumentStore;
            this.userDocumentStore = userDocumentStore;
        }

        public async Task<IReadOnlyCollection<ExecutionsInterruptionDto>> GetInterruptionsForServerTask(ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            // Task ids are stored as strings, so the match uses the id's string form;
            // user-preference interruptions are left out.
            var interruptions = interruptionDocumentStore.Query()
                .Where(interruption => interruption.TaskId == serverTaskId.ToString())
                .Where(interruption => interruption.Type != InterruptionType.UserPreferences)
                .ToList();

            var interruptionDtos = new List<ExecutionsInterruptionDto>();
            // Interruptions are handled one after another, with up to one user lookup each, and
            // the DTOs keep the query's order.
            foreach (var interruption in interruptions)
            {
                interruptionDtos.Add(await GetInterruptionDto(interruption, cancellationToken));
            }

            return interruptionDtos;
        }

        private async Task<ExecutionsInterruptionDto> GetInterruptionDto(Interruption interruption, CancellationToken cancellationToken)
        {
            var interruptionDto = Map(interruption);
            User? user = null;
            // A null, empty or blank user id skips the lookup altogether.
            if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
            {
                user = await userDocumentStore.GetAsync(interruption.ResponsibleUserId.ToUserId(), cancellationToken);
            }

            // When no user is found, the DTO is returned with its ResponsibleUser unchanged from
            // the mapping.
            if (user != null)
            {
                // The with expression builds a new DTO and leaves the mapped one unchanged.
                interruptionDto = interruptionDto with
                {
                    ResponsibleUser = Map(user)
                };
            }

            return interruptionDto;
        }
    }
}
