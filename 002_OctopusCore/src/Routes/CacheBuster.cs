/*
 * Builds cache-busting keys for logo URLs, in order of preference: the icon's id and color joined
 * with the application's semantic version, then the logo attachment key's value, then the version
 * alone. The model overload and the key-and-icon overload apply the same order.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Icons;
using Octopus.Core.Properties;

namespace Octopus.Core.Routes
{
    public static class CacheBuster
    {
        public static string MakeKey()
        {
            return OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString();
        }
        
        public static string MakeKey(IHaveLogo model)
        {
            if (model is IHaveIconLogo withIcon && withIcon.Icon != null)
                return $"{withIcon.Icon.Id}-{withIcon.Icon.Color}-{OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString()}";
            // A null model, or one with no attachment key, also falls back to the version.
            return model?.LogoAttachmentKey?.Value ?? OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString();
        }

        public static string MakeKey(LogoAttachmentKey logoAttachmentKey, Icon icon)
        {
            if (icon != null)
                return $"{icon.Id}-{icon.Color}-{OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString()}";
            return logoAttachmentKey?.Value ?? OctopusApplication.SemanticVersionInfo.SemanticVersion.ToString();
        }
    }
}
