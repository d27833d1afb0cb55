/*
 * Immutable pair of action id and action type, both set once by the constructor.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentBookmark
    {
        public DeploymentBookmark(string actionId, string actionType)
        {
            ActionId = actionId;
            ActionType = actionType;
        }

        public string ActionId { get; }
        public string ActionType { get; }
    }
}
