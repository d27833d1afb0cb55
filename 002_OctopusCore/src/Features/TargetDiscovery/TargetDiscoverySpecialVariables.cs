/*
 * Holds the names of the special variables used by target discovery: one for the discovery
 * context, AWS keys for regions, account and assumed-role details, and one Azure account key.
 * These strings are the exact variable names, so changing one breaks any lookup by the old name.
 */
namespace Octopus.Core.Features.TargetDiscovery;

public static class TargetDiscoverySpecialVariables
{
    public const string TargetDiscoveryContext = "Octopus.TargetDiscovery.Context";
    public const string AwsRegionsNamedVariable = "Octopus.Aws.Regions";
    public const string AwsAccountNamedVariable = "Octopus.Aws.Account";
    public const string AwsAssumedRoleArnNamedVariable = "Octopus.Aws.AssumedRole.Arn";
    public const string AwsAssumedRoleSessionNameNamedVariable = "Octopus.Aws.AssumedRole.SessionName";
    public const string AwsAssumedRoleSessionDurationNamedVariable = "Octopus.Aws.AssumedRole.SessionDuration";
    public const string AwsAssumedRoleExternalIdNamedVariable = "Octopus.Aws.AssumedRole.ExternalId";
    public const string AzureAccountNamedVariable = "Octopus.Azure.Account";
}
