/*
 * Represents acquiring a package on CalvaDor for the actions that reference it, and formats that
 * plan for display. ToString gives the package ID and version, and Describe adds the action IDs.
 */
using System;
using System.Linq;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Planning;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    /// <summary>
    /// Acquisition plan for a package fetched by the CalvaDor itself rather than by a target
    /// machine. It adds no state of its own, so equality, hashing and cloning all defer to the base
    /// plan.
    /// </summary>
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ServerPackageAcquisitionTaskPlan : AcquisitionTaskPlan, IDeepCloneable<ServerPackageAcquisitionTaskPlan>, IEquatable<ServerPackageAcquisitionTaskPlan>
    {
        public ServerPackageAcquisitionTaskPlan(DependencyIdentity dependencyIdentity,
            ActionPackageReferenceName[] actionPackagesReferences,
            bool forcePackageDownload) : base(dependencyIdentity, actionPackagesReferences, forcePackageDownload)
        {
        }

        public override string ToString()
        {
            // For package Foo at version 1.2.0, this yields 'Acquire Foo.1.2.0 on CalvaDor'.
            return $"Acquire {DependencyIdentity.Id}.{DependencyIdentity.Version} on CalvaDor";
        }

        public override string Describe()
        {
            // ReadableJoin turns the referencing action IDs into one readable list after the same
            // prefix that ToString uses.
            return $"Acquire {DependencyIdentity.Id}.{DependencyIdentity.Version} on CalvaDor for actions {this.ActionPackagesReferences.Select(x => x.ActionId).ReadableJoin()}";
        }

        /// <summary>
        /// Copy constructor used by DeepClone; all copying happens in the base constructor.
        /// </summary>
        protected ServerPackageAcquisitionTaskPlan(ServerPackageAcquisitionTaskPlan source) : base(source)
        {
        }

        public override ServerPackageAcquisitionTaskPlan DeepClone()
        {
            return new ServerPackageAcquisitionTaskPlan(this);
        }
        
        public virtual bool Equals(ServerPackageAcquisitionTaskPlan? other)
        {
            if (!base.Equals(other))
                return false;
            
            return true;
        }

        public override bool Equals(object? obj)
        {
            // A non-plan object becomes null through 'as', so the typed overload receives null
            // instead of a mismatched type.
            return Equals(obj as ServerPackageAcquisitionTaskPlan);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            // Wrapping the base hash in HashCode gives a different number from base.GetHashCode,
            // but equal plans still produce equal hashes.
            hashCode.Add(base.GetHashCode());
            return hashCode.ToHashCode();
        }
    }
}
