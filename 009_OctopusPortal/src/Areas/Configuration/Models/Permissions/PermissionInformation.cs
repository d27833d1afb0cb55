/*
 * Holds descriptive text for one permission verb, plus flags saying whether it takes a project or
 * environment.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class PermissionInformation
    {
        public string Verb { get; set; }
        public string Description { get; set; }
        public string UseWhen { get; set; }

        public bool HasProject { get; set; }
        public bool HasEnvironment { get; set; }
    }
}
