/*
 * Pairs a destination machine with a set of deployment targets it is in the context of. The
 * attributes drive generated cloning and equality. The protected copy constructor deep-clones the
 * machine and each target.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model.Equatable;
using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class MachineRequiringPackage : IMachineRequiringPackage
{
    /// <summary>
    /// With no context target, the set starts empty rather than null.
    /// </summary>
    public MachineRequiringPackage(ExecutionsMachine destinationMachine) 
        : this(destinationMachine, new HashSet<ExecutionsDeploymentTarget>()) {}

    public MachineRequiringPackage(ExecutionsMachine destinationMachine, ExecutionsDeploymentTarget inContextOf)
        : this(destinationMachine, new HashSet<ExecutionsDeploymentTarget>(){inContextOf}) {}
    
    /// <summary>
    /// Used for deserialization; the given set is stored by reference, not copied.
    /// </summary>
    [JsonConstructor]
    public MachineRequiringPackage(ExecutionsMachine destinationMachine, HashSet<ExecutionsDeploymentTarget> inContextOf)
    {
        DestinationMachine = destinationMachine;
        InContextOf = inContextOf;
    }

    public ExecutionsMachine DestinationMachine { get; }
    public HashSet<ExecutionsDeploymentTarget> InContextOf { get; }

    protected MachineRequiringPackage(MachineRequiringPackage source)
    {
        DestinationMachine = source.DestinationMachine?.DeepClone();
        // Both members are null-conditional, so a null machine or set in the source stays null.
        // The copied set uses the default comparer.
        InContextOf = source.InContextOf?.Select(x => x.DeepClone()).ToHashSet();
    }
}
