/*
 * Holds an action's container settings: a required image name, an options string that starts
 * empty, and an optional feed fixed at construction.
 */
using Octopus.Core.ExecutionsV2.Feeds;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ActionContainerDetails
{
    public ActionContainerDetails(string image, ExecutionsFeed? feed = null)
    {
        Image = image;
        Feed = feed;
    }

    public string Image { get; set; }

    public string Options { get; set; } = "";

    /// <summary>
    /// Feed can only be set through the constructor, while Image and Options stay mutable.
    /// </summary>
    public ExecutionsFeed? Feed { get; }
}
