/*
 * Plain data holders. One pairs a versioned package with an optional stored package and keeps a
 * list of per-reference variable entries. Each of those entries pairs an action package reference
 * name with its additional variables.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using StoredPackage = CalvaDor.ExecutionsV2.Model.Planning.StoredPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class AcquiredArtifactMapPackageData(IVersionedPackage versionedPackage, StoredPackage storedPackage = null)
{
    public IVersionedPackage VersionedPackage { get; } = versionedPackage;
    /// <summary>
    /// Null when the constructor argument is omitted.
    /// </summary>
    public StoredPackage StoredPackage { get; } = storedPackage;
    /// <summary>
    /// The property is get-only but starts as an empty mutable list, so callers fill it by adding
    /// entries.
    /// </summary>
    public List<AcquiredArtifactMapPackageVariableData> AcquiredArtifactMapPackageVariableData { get; } = [];
}

public class AcquiredArtifactMapPackageVariableData(
    ActionPackageReferenceName actionPackageReferenceName,
    Dictionary<string, Octopus.Variables.PropertyValue> additionalVariables)
{
    public ActionPackageReferenceName ActionPackageReferenceName { get; } = actionPackageReferenceName;
    public Dictionary<string, Octopus.Variables.PropertyValue> AdditionalVariables { get; } = additionalVariables;
}
