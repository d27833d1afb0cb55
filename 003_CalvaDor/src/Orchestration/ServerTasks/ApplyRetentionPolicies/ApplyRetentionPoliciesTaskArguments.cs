/*
 * Retention task argument type with no fields, so it carries no settings.
 */
namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    public class ApplyRetentionPoliciesTaskArguments { }
}
