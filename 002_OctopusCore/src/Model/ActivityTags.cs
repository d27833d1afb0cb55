/*
 * Returns fixed tag strings that label activities. Step builds its tag from the step id, so
 * Step("42") gives "process-step-42".
 */
namespace Octopus.Core.Model
{
    public static class ActivityTags
    {
        public static string DownloadNuGetPackages()
        {
            return "download-nuget-packages";
        }

        public static string UploadNuGetPackages()
        {
            return "upload-nuget-packages";
        }

        public static string Step(string stepId)
        {
            return "process-step-" + stepId;
        }
    }
}
