/*
 * Base plan for acquiring one dependency. It holds the dependency identity, the referencing action
 * package names and a flag to force the download. Subclasses supply Describe and DeepClone, and
 * the protected copy constructor gives them a deep copy of the shared fields. Equality and hashing
 * use exactly these three values, so two plans built from the same inputs compare equal and hash
 * alike.
 */
using System;
using System.Linq;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Planning;

#nullable enable

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public abstract partial class AcquisitionTaskPlan : IDeepCloneable<AcquisitionTaskPlan>, IEquatable<AcquisitionTaskPlan>
    {
        public abstract string Describe();

        public abstract AcquisitionTaskPlan DeepClone();

        // ReSharper disable once UnusedMember.Local
        AcquisitionTaskPlan()
        {
        }

        /// <summary>
        /// The array reference is stored without copying, so later changes to the caller's array
        /// show through this plan.
        /// </summary>
        public AcquisitionTaskPlan(DependencyIdentity dependencyIdentity, ActionPackageReferenceName[] actionPackagesReferences, bool forcePackageDownload)
        {
            DependencyIdentity = dependencyIdentity;
            ActionPackagesReferences = actionPackagesReferences;
            ForceDependencyDownload = forcePackageDownload;
        }

        public DependencyIdentity DependencyIdentity { get; }

        public ActionPackageReferenceName[] ActionPackagesReferences { get; }

        public bool ForceDependencyDownload { get; }

        protected AcquisitionTaskPlan(AcquisitionTaskPlan source)
        {
            // A null identity or reference array on the source stays null in the copy. The !
            // operator only silences the nullable warning.
            DependencyIdentity = source.DependencyIdentity?.DeepClone()!;
            ActionPackagesReferences = source.ActionPackagesReferences?.Select(x => x.DeepClone()).ToArray()!;
            ForceDependencyDownload = source.ForceDependencyDownload;
        }

        /// <summary>
        /// Subclass type is not compared. Two different plan subclasses with equal shared fields
        /// are equal here unless a subclass overrides this method.
        /// </summary>
        public virtual bool Equals(AcquisitionTaskPlan? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!Equals(DependencyIdentity, other.DependencyIdentity))
            {
                return false;
            }

            // The reference arrays are compared through EquatableHelpers, not by array identity,
            // so equal contents in separate arrays can match.
            if (!EquatableHelpers.EnumerablesEqual(ActionPackagesReferences, other.ActionPackagesReferences))
            {
                return false;
            }

            if (ForceDependencyDownload != other.ForceDependencyDownload)
            {
                return false;
            }

            return true;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as AcquisitionTaskPlan);
        }

        /// <summary>
        /// Null identity and null array items are skipped, while the flag is always mixed in. Items
        /// are added in array order, so [a, b] and [b, a] usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();

            if (DependencyIdentity != null)
            {
                hashCode.Add(DependencyIdentity);
            }

            if (ActionPackagesReferences != null)
            {
                foreach (var item in ActionPackagesReferences)
                {
                    if (item != null)
                    {
                        hashCode.Add(item);
                    }
                }
            }

            hashCode.Add(ForceDependencyDownload);
            return hashCode.ToHashCode();
        }
    }
}
