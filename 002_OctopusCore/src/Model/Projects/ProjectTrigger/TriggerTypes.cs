/*
 * String names of the trigger kinds.
 */
namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public static class TriggerTypes
    {
        /// <summary>
        /// These are static fields rather than constants, so they cannot serve as switch labels or
        /// attribute arguments.
        /// </summary>
        public static string AutoDeploy = "AutoDeploy";
        public static string Scheduled = "Scheduled";
        public static string Feed = "Feed";
        public static string Git = "Git";
    }
}
