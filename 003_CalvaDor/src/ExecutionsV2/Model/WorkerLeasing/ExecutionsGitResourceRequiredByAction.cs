/*
 * Describes a Git resource that an action depends on, in two shapes: one built from an identity
 * with server and machine requirements, and a JSON-serialisable one that holds the identity and a
 * machine list, with generated cloning and equality.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public class ExecutionsGitResourceRequiredByAction : ExecutionsDependencyRequiredByAction
{
    /// <summary>
    /// Fixes the third and fifth base arguments to false, so only isRequiredOnServer and the
    /// machines vary between instances.
    /// </summary>
    public ExecutionsGitResourceRequiredByAction(
        ActionPackageReferenceName actionPackageReference,
        ExecutionsGitResourceIdentity identifier,
        bool isRequiredOnServer,
        IEnumerable<MachineRequiringPackage> requiredOnMachines) : base(actionPackageReference, identifier, false, isRequiredOnServer, false, requiredOnMachines)
    {
    }
}

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsGitResourceRequiredByActionBeforeLeasing : ExecutionsDependencyRequiredByActionBeforeLeasing, IDeepCloneable<ExecutionsGitResourceRequiredByActionBeforeLeasing>
{
    /// <summary>
    /// Lets Json.NET create an empty instance and then fill Identifier through its private setter.
    /// </summary>
    [JsonConstructor]
    private ExecutionsGitResourceRequiredByActionBeforeLeasing()
    {
    }

    public ExecutionsGitResourceRequiredByActionBeforeLeasing(
        ActionPackageReferenceName actionPackageReference,
        ExecutionsGitResourceIdentity gitResourceIdentity,
        List<IMachineRequiringPackage> requiredOnMachines) : base(actionPackageReference, false, requiredOnMachines)
    {
        Identifier = gitResourceIdentity;
    }

    /// <summary>
    /// Serialized through TypedSubTypeConverter and marked for inclusion in the generated clone and
    /// equality members.
    /// </summary>
    [IncludeDeepCloneable]
    [IncludeInEquals]
    [JsonConverter(typeof(TypedSubTypeConverter<ExecutionsGitResourceIdentity>))]
    public ExecutionsGitResourceIdentity Identifier { get; private set; }
}
