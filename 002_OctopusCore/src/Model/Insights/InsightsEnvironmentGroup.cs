/*
 * Names a set of deployment environments for an Insights report and gives that set deep cloning
 * and value equality. The copy constructor builds a fresh ReferenceCollection and adds each id
 * from the source, so the clone's collection is separate from the original's. Equals compares Name
 * and then the environments as sets, and GetHashCode mirrors that comparison.
 */
using System;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Insights
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class InsightsEnvironmentGroup : INamed, IDeepCloneable<InsightsEnvironmentGroup>, IEquatable<InsightsEnvironmentGroup>
    {
        public InsightsEnvironmentGroup(string name, ReferenceCollection<DeploymentEnvironmentId> environments)
        {
            Name = name;
            Environments = environments;
        }

        protected InsightsEnvironmentGroup(InsightsEnvironmentGroup source)
        {
            Name = source.Name;
            // Starts as null so that a source with no collection produces a clone with none. The !
            // only silences the nullable warning.
            ReferenceCollection<DeploymentEnvironmentId>? environments = null;
            if (source.Environments != null)
            {
                environments = new ReferenceCollection<DeploymentEnvironmentId>();
                foreach (var environmentId in source.Environments)
                    environments.Add(environmentId);
            }

            Environments = environments!;
        }

        public string Name { get; }
        public ReferenceCollection<DeploymentEnvironmentId> Environments { get; }

        public virtual InsightsEnvironmentGroup DeepClone()
        {
            return new InsightsEnvironmentGroup(this);
        }

        public virtual bool Equals(InsightsEnvironmentGroup? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (Name != other.Name)
                return false;

            // This is a set comparison, so the same ids listed in a different order still count as
            // equal.
            return EquatableHelpers.ReadOnlySetsEqual<DeploymentEnvironmentId>(Environments, other.Environments);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as InsightsEnvironmentGroup);
        }

        /// <summary>
        /// The hash combines environments without regard to order, matching Equals, so two
        /// equal groups hash the same whatever order their collections enumerate in.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            if (Name != null)
                hash.Add(Name);

            if (Environments != null)
            {
                // XOR of each id's hash does not depend on order: ids hashing to 5 and 3 give 6 in
                // either order. A null id contributes nothing.
                var environmentsHash = 0;
                foreach (var environmentId in Environments)
                {
                    if (environmentId != null)
                        environmentsHash ^= environmentId.GetHashCode();
                }

                // An empty collection adds 0 to the hash, while a null collection adds nothing at
                // all.
                hash.Add(environmentsHash);
            }

            return hash.ToHashCode();
        }
    }
}
