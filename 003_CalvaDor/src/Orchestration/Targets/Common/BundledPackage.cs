/*
 * Holds shared descriptors for the bundled packages and picks the right Calamari descriptor for a
 * target platform. GetPlatformCalamari needs a descriptor that carries a generic fallback. It
 * returns that fallback when no platform is given, or the descriptor itself otherwise. It then
 * writes the platform onto whichever descriptor it returns, which changes that object's
 * FullPackageName and GetPackageFolderName.
 */
namespace CalvaDor.Orchestration.Targets.Common
{
    public static class BundledPackage
    {
        public static BundledPackageDetails GetPlatformCalamari(string platform, BundledPackageDetails platformPackage)
        {
            EnsureThat.EnsureArg.IsNotNull(platformPackage, nameof(platformPackage));
            EnsureThat.EnsureArg.IsNotNull(platformPackage.GenericVersion, nameof(platformPackage.GenericVersion));
            
            // Example: with CalamariDotNetCore and platform "" the generic Calamari descriptor is
            // returned; with "linux-x64" CalamariDotNetCore itself is returned, and its
            // FullPackageName becomes "Calamari.linux-x64".
            var calamariPackage = string.IsNullOrEmpty(platform)
                ? platformPackage.GenericVersion
                : platformPackage;

            // The returned object is the instance that was passed in, or its GenericVersion, so
            // when a shared static descriptor is chosen, the Platform written here stays on it for
            // every later reader.
            calamariPackage.Platform = platform;
            return calamariPackage;
        }

        public static readonly BundledPackageDetails JavaLibrary = new BundledPackageDetails(PackageType.Java, "Octopus.Dependencies.Java", string.Empty, "JavaLib");
        public static readonly BundledPackageDetails Calamari = new BundledPackageDetails(PackageType.DOTNet, "Calamari", "Calamari.exe", string.Empty);
        /// <summary>
        /// This is the only descriptor here with a generic version; the constructor accepts it
        /// because it is DOTNet2PlatformSpecific and Calamari is DOTNet.
        /// </summary>
        public static readonly BundledPackageDetails CalamariDotNetCore = new BundledPackageDetails(PackageType.DOTNet2PlatformSpecific, "Calamari", "Calamari", string.Empty, Calamari);
        public static readonly BundledPackageDetails LocalCalamari = new BundledPackageDetails(PackageType.DOTNet, "Calamari", "Calamari.exe", "Local");
        public static readonly BundledPackageDetails CalamariCloud = new BundledPackageDetails(PackageType.DOTNet, "Calamari.Cloud", "Calamari.exe", "Cloud");
        public static readonly BundledPackageDetails Tentacle = new BundledPackageDetails(PackageType.DOTNet, "Tentacle", string.Empty, string.Empty);
        public static readonly BundledPackageDetails AzureCmdlets = new BundledPackageDetails(PackageType.DOTNet, "Octopus.Dependencies.AzureCmdlets", string.Empty, "Cloud");
    }
}
