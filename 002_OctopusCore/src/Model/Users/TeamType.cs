/*
 * Marks a team as configurable or as the Everyone team.
 */
namespace Octopus.Core.Model.Users
{
    public enum TeamType
    {
        Configurable,
        Everyone
    }
}
