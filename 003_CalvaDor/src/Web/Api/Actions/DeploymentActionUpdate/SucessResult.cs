/*
 * Deployment action update result that always reports success for its action id.
 */
namespace CalvaDor.Web.Api.Actions.DeploymentActionUpdate
{
    public class SucessResult : DeploymentActionUpdateResult
    {
        public SucessResult(string actionId) : base(actionId)
        {
        }

        public override bool IsSuccess => true;
    }
}
