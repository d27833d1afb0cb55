/*
 * Message asking for the Kubernetes resource status of one server task in one space, answered with
 * GetKubernetesTaskResourceStatusResponseV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.MessageContracts
{
    [MessageContract]
    public class GetKubernetesTaskResourceStatusRequestV1 : IRequest<GetKubernetesTaskResourceStatusRequestV1, GetKubernetesTaskResourceStatusResponseV1>
    {
        /// <summary>
        /// Protected, so code outside derived types must use the constructor that takes both ids.
        /// </summary>
        protected GetKubernetesTaskResourceStatusRequestV1()
        {
        }

        public GetKubernetesTaskResourceStatusRequestV1(SpaceId spaceId, ServerTaskId taskId)
        {
            SpaceId = spaceId;
            TaskId = taskId;
        }

        /// <summary>
        /// Both ids are marked Required for data-annotation validation.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId TaskId { get; set; }
    }
}
