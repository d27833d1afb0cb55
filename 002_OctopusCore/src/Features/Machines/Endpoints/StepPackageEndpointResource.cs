/*
 * API resource for an endpoint that runs through a step package. It carries the target type,
 * version, inputs and default worker pool, and has a fixed StepPackage communication style.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class StepPackageEndpointResource : EndpointResource, IMayBeFromAStepPackageResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.StepPackage;
        public string DeploymentTargetTypeId { get; set; }
        /// <summary>
        /// The step package id is the deployment target type id, so setting one sets both.
        /// </summary>
        public string StepPackageId => DeploymentTargetTypeId;
        public string StepPackageVersion { get; set; }
        /// <summary>
        /// Set by the mapper to the version stored on the model, which can differ from
        /// StepPackageVersion once a newer registered package is reported.
        /// </summary>
        public string LastSavedStepPackageVersion { get; set; }
        public StepPackageInputsResource Inputs { get; set; }
        public string DefaultWorkerPoolId { get; set; }
    }
}
