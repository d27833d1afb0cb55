/*
 * The freeze statuses are string constants rather than an enum, so they can be compared directly
 * against text values.
 */
namespace Octopus.Core.Model.DeploymentFreezes
{
    public static class DeploymentFreezeStatus
    {
        public const string Scheduled = "Scheduled";
        public const string Expired = "Expired";
        public const string Active = "Active";
        public const string Unscoped = "Unscoped";
    }
}
