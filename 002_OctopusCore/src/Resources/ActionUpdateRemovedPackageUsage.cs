namespace Octopus.Core.Resources
{
    /// <summary>
    /// This class represents usages of removed packages, both the removed
    /// package reference and where is was used.
    /// </summary>
    public class ActionUpdateRemovedPackageUsage
    {
        /// <summary>
        /// Stores the four values as given. None is checked for null or empty, and all are
        /// read-only afterwards.
        /// </summary>
        public ActionUpdateRemovedPackageUsage(string packageReference, ActionUpdatePackageUsedBy usedBy, string usedById, string usedByName)
        {
            PackageReference = packageReference;
            UsedBy = usedBy;
            UsedById = usedById;
            UsedByName = usedByName;
        }

        /// <summary>
        /// The reference of the removed package
        /// </summary>
        public string PackageReference { get; }

        /// <summary>
        /// The where the removed package was used
        /// </summary>
        public ActionUpdatePackageUsedBy UsedBy { get; }

        /// <summary>
        /// The Id of the place the package was used
        /// </summary>
        public string UsedById { get; }

        /// <summary>
        /// The name of the place the package was used
        /// </summary>
        public string UsedByName { get; }
    }
}
