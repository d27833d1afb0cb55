/*
 * Splits a container image reference into its name and tag, using "latest" when no tag is given,
 * and rejects references with more than one colon.
 */
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks;

public static class DeploymentActionContainerUtil
{
    public static (string name, string tag) SplitImageNameParts(string imageName)
    {
        var components = imageName.Split(':');
        // For example, "host:5000/app:1.0" splits into three parts and fails here, while
        // "nginx:1.25" gives ("nginx", "1.25").
        if (components.Length > 2)
        {
            throw new ControlledFailureException(
                $"The image specification is expected to contain an image name and tag in the format name:tag, the provided image {imageName} has too many parts.");
        }
        var name = components[0];
        // "nginx" gives tag "latest", but "nginx:" gives an empty tag, because Split keeps the
        // empty part.
        var tag =  components.Length == 2 ? components[1] : "latest";

        return (name, tag);
    }
}
