/*
 * String ids and a permission type name posted from the permission test form.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class TestPermissionPostModel
    {
        public string UserId { get; set; }
        public string PermissionType { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
    }
}
