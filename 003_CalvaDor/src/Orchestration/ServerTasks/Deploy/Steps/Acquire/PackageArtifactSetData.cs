/*
 * Holds what is known about one staged package on one machine: the staged package, the machine id
 * and name, the deployment target ids, extra variables, action package references and the
 * execution id. Every property is set once in the constructor. The list, dictionary and collection
 * are the very instances passed in, so later changes the caller makes through them show up here.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class PackageArtifactSetData
{
    public PackageArtifactSetData(StagedPackage stagedPackage,
        string machineId,
        List<string> deploymentTargetIds,
        Dictionary<string, PropertyValue> additionalVariables,
        ICollection<ActionPackageReferenceName> actionPackageReferences,
        ModellingExecutionId executionId,
        string machineName)
    {
        StagedPackage = stagedPackage;
        MachineId = machineId;
        DeploymentTargetIds = deploymentTargetIds;
        AdditionalVariables = additionalVariables;
        ActionPackageReferences = actionPackageReferences;
        ExecutionId = executionId;
        MachineName = machineName;
    }

    public StagedPackage StagedPackage { get; }
    public string MachineId { get; }
    public List<string> DeploymentTargetIds { get; }
    public Dictionary<string, PropertyValue> AdditionalVariables { get; }
    public ICollection<ActionPackageReferenceName> ActionPackageReferences { get; }
    public ModellingExecutionId ExecutionId { get; }
    public string MachineName { get; }
}
