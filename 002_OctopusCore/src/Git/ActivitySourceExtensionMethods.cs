/*
 * Starts a diagnostics activity named "GitOp " plus the operation name, or returns null when
 * nothing listens to the source.
 */
using System.Diagnostics;

namespace Octopus.Core.Git;

static class ActivitySourceExtensionMethods
{
    public static Activity? BeginGitOperationActivity(this ActivitySource activitySource, string name)
    {
        return activitySource.StartActivity("GitOp " + name);
    }
}
