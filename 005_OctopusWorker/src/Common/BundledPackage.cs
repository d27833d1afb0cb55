/*
 * Package ids, as constants, for the bundled Calamari variants, Tentacle and the Azure cmdlets
 * dependency.
 */
namespace Octopus.Worker.Common
{
    public static class BundledPackage
    {
        public const string Calamari = "Calamari";
        public const string CalamariAzure = "Calamari.Azure";
        public const string Tentacle = "Tentacle";

        public const string AzureCmdlets = "Octopus.Dependencies.AzureCmdlets";
    }
}
