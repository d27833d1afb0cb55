/*
 * Pairs a git resource identity with the stored package that holds it, under its own id. The
 * private setters fix the values once the constructor has run. The class is not partial and has no
 * base, so Equals compares references.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    public class GitResourceMementoItem
    {
        public GitResourceMementoItem(
            GitResourceMementoItemId id,
            GitResourceIdentity gitResourceIdentity,
            StoredPackage storedPackage)
        {
            Id = id;
            GitResourceIdentity = gitResourceIdentity;
            StoredPackage = storedPackage;
        }

        public GitResourceMementoItemId Id { get; private set; }
        public GitResourceIdentity GitResourceIdentity { get; private set; }
        public StoredPackage StoredPackage { get; private set; }
    }
}
