/*
 * Message text for process-update validation: a format template plus verb words.
 */
namespace Octopus.Core.Model.Projects.Updaters
{
    public static class UpdateProcessValidationTemplates
    {
        /// <summary>
        /// {0} and {1} are string.Format placeholders.
        /// </summary>
        public const string PackageReferenceErrorTemplate =
            "Package reference to {0} could not be deleted because it is used for the project's release {1} strategy.";
        public const string Disable = "disable";
        public const string Disabled = "disabled";
        public const string Delete = "delete";
        public const string Deleted = "deleted";
    }
}
