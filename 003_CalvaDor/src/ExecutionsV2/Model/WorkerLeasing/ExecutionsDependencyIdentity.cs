/*
 * Base record pairing a dependency id with a version. ToString renders it as the id, a space, "v"
 * and the version.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public abstract record ExecutionsDependencyIdentity(string Id, IVersion Version) : IDeepCloneable<ExecutionsDependencyIdentity>
{
    public abstract ExecutionsDependencyIdentity DeepClone();

    public override string ToString() => $"{Id} v{Version}";
}
