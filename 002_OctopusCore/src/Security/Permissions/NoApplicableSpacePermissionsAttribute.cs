/*
 * Empty marker attribute for classes: one per class, and subclasses do not inherit it.
 */
namespace Octopus.Core.Security.Permissions;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public class NoApplicableSpacePermissionsAttribute : Attribute
{
}
