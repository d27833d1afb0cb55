/*
 * Constants used when composing process update validation messages.
 */
namespace Octopus.Core.Features.Projects.Updaters;

public static class UpdateProcessValidationTemplates
{
    /// <summary>
    /// Used with string.Format: the arguments "pkg" and "versioning" give "Package reference to pkg
    /// ... used for the project's release versioning strategy."
    /// </summary>
    public const string PackageReferenceErrorTemplate = "Package reference to {0} could not be deleted because it is used for the project's release {1} strategy.";
    public const string Disable = "disable";
    public const string Disabled = "disabled";
    public const string Delete = "delete";
    public const string Deleted = "deleted";
}
