/*
 * Command asking to sort the worker pools of one space, answered by SortWorkerPoolsResponse; it is
 * space-scoped and both properties are required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class SortWorkerPoolsCommand : ICommand<SortWorkerPoolsCommand, SortWorkerPoolsResponse>,
        ISpaceScoped
    {
        protected SortWorkerPoolsCommand()
        {
        }

        /// <summary>
        /// Stores the given space and id array as they are, without copying or checking them.
        /// </summary>
        public SortWorkerPoolsCommand(SpaceId spaceId, WorkerPoolId[] workerPoolIds)
        {
            SpaceId = spaceId;
            WorkerPoolIds = workerPoolIds;
        }

        [Required] public SpaceId SpaceId { get; set; } = null!;

        [Required] public WorkerPoolId[] WorkerPoolIds { get; set; } = null!;
    }
}
