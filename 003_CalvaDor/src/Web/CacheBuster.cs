using Octopus.Core.Properties;

namespace CalvaDor.Web
{
    public static class CacheBuster
    {
        /// <summary>
        /// This key is used for CSS and JS cache-busting. It is the logo attachment key when one is given,
        /// otherwise the application's semantic version.
        /// </summary>
        public static string MakeKey(string logoAttachmentKey)
        {
            // A null logo key falls back to the version, so the key changes on upgrade.
            return logoAttachmentKey ?? OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString();
        }
    }
}
