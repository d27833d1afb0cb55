namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// Marks the records a scoped user role holds in its scope sets (projects, project groups, environments, tenants),
    /// so scope comparisons can be written once for all of them.
    /// </summary>
    public interface IChildOfScopedUserRole
    {
    }
}
