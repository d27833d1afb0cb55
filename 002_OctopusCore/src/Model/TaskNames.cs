/*
 * Fixed task name strings compared against Task.Name; Deploy is the name that disables retry.
 */
namespace Octopus.Core.Model
{

    public static class TaskNames
    {
        public const string Backup = "Backup";
        public const string Health = "Health";
        public const string Retention = "Retention";
        public const string Upgrade = "Upgrade";
        public const string Deploy = "Deploy";
        public const string TestEmail = "TestEmail";
    }
}
