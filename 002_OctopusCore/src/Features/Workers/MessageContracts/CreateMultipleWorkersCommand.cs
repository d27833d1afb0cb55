/*
 * Describes a batch request to create several workers in one space, answered with a bare
 * WorkerResource array instead of a response wrapper. Pool membership, machine policy and the
 * initial-health-check flag sit on the command itself, so they apply to every worker in the batch.
 * Each nested Worker carries its own name, disabled flag, endpoint and optional slug.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class CreateMultipleWorkersCommand : ICommand<CreateMultipleWorkersCommand, WorkerResource[]>, ISpaceScoped
    {
        /// <summary>
        /// Sets only the space, the workers and the pool ids. MachinePolicyId stays null and
        /// SkipInitialHealthCheck stays false until they are assigned through their properties.
        /// </summary>
        public CreateMultipleWorkersCommand(SpaceId spaceId, Worker[] workers, ReadOnlyReferenceCollection<WorkerPoolId> workerPoolIds)
        {
            SpaceId = spaceId;
            WorkerPoolIds = workerPoolIds;
            Workers = workers;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ReadOnlyReferenceCollection<WorkerPoolId> WorkerPoolIds { get; set; }

        [Required]
        public Worker[] Workers { get; set; }

        [Optional]
        public MachinePolicyId? MachinePolicyId { get; set; }

        [Optional]
        public bool SkipInitialHealthCheck { get; set; } = false;

        /// <summary>
        /// Per-worker part of the batch. Its Name is held to the same 200-character display name
        /// rule as the single-create command.
        /// </summary>
        [MessageContract]
        public class Worker
        {
            public Worker(
                string name,
                bool isDisabled,
                EndpointResource endpoint)
            {
                Name = name;
                IsDisabled = isDisabled;
                Endpoint = endpoint;
            }

            [Required]
            [MustBeAValidName("Display name", 200)]
            public string Name { get; set; }

            [Required]
            public bool IsDisabled { get; set; }

            [Required]
            public EndpointResource Endpoint { get; set; }

            [Optional]
            public string? Slug { get; set; }
        }
    }
}
