/*
 * Records an id, a package identity and a stored package together. The generated members deep
 * clone the identity and the stored package, and they compare all three values by value.
 */
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    [GenerateIDeepCloneable, GenerateIEquatable]
    public partial class PackageMementoItem
    {
        public PackageMementoItem(
            PackageMementoItemId id,
            PackageIdentity packageIdentity,
            StoredPackage storedPackage)
        {
            Id = id;
            PackageIdentity = packageIdentity;
            StoredPackage = storedPackage;
        }

        public PackageMementoItemId Id { get; private set; }
        public PackageIdentity PackageIdentity { get; private set; }
        public StoredPackage StoredPackage { get; private set; }
    }
}
