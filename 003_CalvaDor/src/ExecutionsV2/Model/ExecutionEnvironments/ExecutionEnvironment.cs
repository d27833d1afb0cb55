using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionEnvironment
{
    // This is a simplified version of the DeploymentEnvironment type.
    // This type of environment *cannot* have conditions on it
    // Hiding some code fields as they are not relevant to execution and can be added later. 
    public ExecutionEnvironment(DeploymentEnvironmentId id, string name, bool allowDynamicInfrastructure, DeploymentEnvironmentId? parentEnvironmentId = null)
    {
        // Only the id, name, dynamic infrastructure flag and optional parent are kept. The setters
        // are private, so the values are fixed after construction.
        Id = id;
        Name = name;
        AllowDynamicInfrastructure = allowDynamicInfrastructure;
        ParentEnvironmentId = parentEnvironmentId;
    }


    public DeploymentEnvironmentId Id { get; private set; }

    public string Name { get; private set; }

    public bool AllowDynamicInfrastructure { get; private set; }

    /// <summary>
    /// Null means the environment has no parent.
    /// </summary>
    public DeploymentEnvironmentId? ParentEnvironmentId { get; private set; }
}
