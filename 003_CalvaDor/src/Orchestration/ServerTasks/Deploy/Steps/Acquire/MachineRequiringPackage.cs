using System.Collections.Generic;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class MachineRequiringPackage
    {
        /// <summary>
        /// The MachineRequiringPackage represents a target that needs a package transferred to a particular machine
        /// in order to complete a step. This constructor is suitable when the "destination machine" is the
        /// actual target, but should not be used when the destination is only a way to reach the intended target.
        /// </summary>
        public MachineRequiringPackage(Machine destinationMachine) 
            : this(destinationMachine, new HashSet<Machine>())
        {
        }
        
        /// <summary>
        /// The MachineRequiringPackage represents a delegated target that needs a package transferred through a known destination
        /// in order to complete a step. This constructor is suitable for transferring packages to Kubernetes clusters, where the
        /// destinationMachine is actually a Tentacle that has permissions to the cluster, rather than the cluster itself.
        /// </summary>
        /// <param name="destinationMachine">The machine that should receive the package to fulfil the delegated target</param>
        /// <param name="inContextOf">The machine that is the intended target for the package transfer, e.g. the cluster</param>
        public MachineRequiringPackage(Machine destinationMachine, Machine inContextOf) 
            : this(destinationMachine, new HashSet<Machine> { inContextOf })
        {
        }
        
        /// <summary>
        /// The MachineRequiringPackage represents a delegated target that needs a package transferred through a known destination
        /// in order to complete a step. This constructor is suitable for transferring packages to Kubernetes clusters, where the
        /// destinationMachine is actually a Tentacle that has permissions to the cluster, rather than the cluster itself.
        /// </summary>
        /// <param name="destinationMachine">The machine that should receive the package to fulfil the delegated target</param>
        /// <param name="inContextOf">The machine that is the intended target for the package transfer, e.g. the cluster</param>
        public MachineRequiringPackage(Machine destinationMachine, ISet<Machine> inContextOf)
        {
            // The set is stored by reference, not copied, so later changes made by the caller show
            // through InContextOf.
            DestinationMachine = destinationMachine;
            InContextOf = inContextOf;
        }

        /// <summary>
        /// The machine that receives the package, which may only be the route to the real target.
        /// </summary>
        public Machine DestinationMachine { get; }
        
        /// <summary>
        /// Empty when built from the single-machine constructor. Otherwise it holds the intended
        /// targets reached through DestinationMachine.
        /// </summary>
        public ISet<Machine> InContextOf { get; }
    }
}
