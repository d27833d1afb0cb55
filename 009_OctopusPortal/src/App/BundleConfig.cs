/*
 * Registers three bundles (third-party scripts, the site's own scripts and stylesheets), which
 * pages reference by virtual path instead of file by file.
 */
using System.Web;
using System.Web.Optimization;

namespace Octopus.Portal.App
{
    public class BundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {
            // {version} matches the version number in a file name and * is a wildcard, so upgraded
            // or newly added matching files join without editing this list.
            bundles.Add(new ScriptBundle("~/bundles/jquery").Include(
                "~/Scripts/jquery-{version}.js",
                "~/Scripts/jquery.*",
                "~/Scripts/jquery-ui*",
                "~/Scripts/bootstrap-tooltip*",
                "~/Scripts/bootstrap-popover*",
                "~/Scripts/semver*",
                "~/Scripts/knockout*",
                "~/Scripts/jquery.validate.unobtrusive",
                "~/Scripts/select2.js"));

            bundles.Add(new ScriptBundle("~/bundles/octopusjs").Include(
                "~/Scripts/Site.js",
                "~/Scripts/VariableReference.js"));

            bundles.Add(new StyleBundle("~/Content/css").Include(
                "~/Content/jquery-ui.css",
                "~/Content/jquery.tagsinput.css",
                "~/Content/select2.css"));
        }
    }
}
