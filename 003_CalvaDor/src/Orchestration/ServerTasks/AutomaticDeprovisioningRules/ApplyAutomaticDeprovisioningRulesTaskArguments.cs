/*
 * Declares an empty argument type, which the deprovisioning task controller names in its
 * registration attribute.
 */
namespace CalvaDor.Orchestration.ServerTasks.AutomaticDeprovisioningRules;

public class ApplyAutomaticDeprovisioningRulesTaskArguments
{
}
