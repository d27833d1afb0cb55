/*
 * Builds the list of IIS features the Octopus web server needs and passes it to the Windows
 * features base check, with its own status message.
 */
using System.Linq;

namespace Octopus.Manager.Server.PreReq
{
    public class OctopusWebServerPrerequisite : WindowsFeaturesPrerequisite
    {
        /// <summary>
        /// A null params array is treated as empty. Union drops duplicates and keeps the caller's
        /// extra features ahead of the fixed ones.
        /// </summary>
        public OctopusWebServerPrerequisite(params string[] additionalFeatures) : base(
            (additionalFeatures ?? new string[0]).Union(new[] {
                "IIS-WebServerRole",
                "IIS-WebServer",
                "IIS-CommonHttpFeatures",
                "IIS-StaticContent",
                "IIS-DefaultDocument",
                "IIS-HttpErrors",
                "IIS-ASPNET",
                "IIS-ASPNET45",
                "IIS-NetFxExtensibility",
                "IIS-NetFxExtensibility45",
                "IIS-ISAPIExtensions",
                "IIS-ISAPIFilter",
                "IIS-ManagementConsole",
            }).ToArray()) { }

        public override string StatusMessage => "Checking that required IIS features are enabled...";
    }
}
