/*
 * Identifies a package by the base Id and Version plus the feed it comes from, so the same package
 * version from two feeds is unequal. It writes out by hand the record members the compiler would
 * otherwise synthesise (equality contract, PrintMembers, hash, Equals, copy constructor,
 * Deconstruct) so that each of them includes FeedId.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    public record ExecutionsPackageIdentity : ExecutionsDependencyIdentity, IDeepCloneable<ExecutionsPackageIdentity>, IEquatable<ExecutionsPackageIdentity>
    {
        public ExecutionsPackageIdentity(
            string Id,
            IVersion Version,
            string FeedId) : base(Id, Version)
        {
            this.FeedId = FeedId;
        }

        /// <summary>
        /// Record equality compares this contract, so only instances whose contract is this type
        /// can be equal.
        /// </summary>
        protected override Type EqualityContract => typeof(ExecutionsPackageIdentity);

        public string FeedId { get; init; }

        public override ExecutionsPackageIdentity DeepClone()
        {
            // The clone holds the same Version object, not a copy of it.
            return new(Id, Version, FeedId);
        }

        public override string ToString()
        {
            // Leaves out the feed, so an id MyPkg at version 1.2.0 prints "MyPkg v1.2.0" whatever
            // FeedId is.
            return $"{Id} v{Version}";
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            // A separator is added only when the base printed members, which avoids a leading
            // comma.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append($"FeedId = {FeedId}");
            return true;
        }

        /// <summary>
        /// Folds the FeedId hash into the base hash, so identities from different feeds usually
        /// hash differently.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FeedId);

        public virtual bool Equals(ExecutionsPackageIdentity? other) => ReferenceEquals(this, other) || (
            base.Equals(other)
            && EqualityComparer<string>.Default.Equals(FeedId, other.FeedId)
            );

        protected ExecutionsPackageIdentity(ExecutionsPackageIdentity original) : base(original) => FeedId = original.FeedId;

        public void Deconstruct(out string Id, out IVersion Version, out string FeedId)
        {
            Id = this.Id;
            Version = this.Version;
            FeedId = this.FeedId;
        }
    }
}
