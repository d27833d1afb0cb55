/*
 * Carries what is needed to create one worker in a space: its name, disabled flag, endpoint and
 * the pools it joins. Machine policy, slug and the initial health check are optional extras, and
 * the command is answered with a CreateWorkerResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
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
    public class CreateWorkerCommand : ICommand<CreateWorkerCommand, CreateWorkerResponse>, ISpaceScoped
    {
        protected CreateWorkerCommand()
        {
        }

        /// <summary>
        /// Sets only the required members. MachinePolicyId and Slug stay unset and
        /// SkipInitialHealthCheck stays false unless they are assigned afterwards.
        /// </summary>
        public CreateWorkerCommand(
            SpaceId spaceId,
            string name,
            bool isDisabled,
            EndpointResource endpoint,
            ReferenceCollection<WorkerPoolId> workerPoolIds)
        {
            SpaceId = spaceId;
            Name = name;
            IsDisabled = isDisabled;
            Endpoint = endpoint;
            WorkerPoolIds = workerPoolIds;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        [MustBeAValidName("Display name", 200)]
        public string Name { get; set; }

        [Required]
        public bool IsDisabled { get; set; }

        [Required]
        public EndpointResource Endpoint { get; set; }

        /// <summary>
        /// This is a mutable ReferenceCollection, whereas the multi-create command takes a
        /// read-only one.
        /// </summary>
        [Required]
        public ReferenceCollection<WorkerPoolId> WorkerPoolIds { get; set; }

        
        [Optional]
        public MachinePolicyId MachinePolicyId { get; set; }

        [Optional]
        public string Slug { get; set; }

        [Optional]
        public bool SkipInitialHealthCheck { get; set; } = false;
    }
}
