/*
 * Holds the arguments for a retention policy task; it has no members.
 */
namespace CalvaDor.Orchestration.Retention
{
    public class ApplyRetentionPoliciesTaskArguments
    {
       
    }
}
