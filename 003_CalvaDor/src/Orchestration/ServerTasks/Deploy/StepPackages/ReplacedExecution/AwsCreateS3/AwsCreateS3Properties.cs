namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution.AwsCreateS3;

/// <summary>
/// Values the bucket creation step package mappers fill in when the step package leaves them blank.
/// </summary>
public static class AwsCreateS3Properties
{
    /// <summary>
    /// A variable template of the cf-{extras}-{environment}-{tenant} form CloudFormationStackNameGenerator
    /// builds, so each environment and tenant gets its own stack; "untenanted" stands in for a missing tenant.
    /// </summary>
    public const string CloudFormationStackDefaultName = "cf-s3-#{Octopus.Environment.Id}-#{if Octopus.Deployment.Tenant.Id}#{Octopus.Deployment.Tenant.Id}#{else}untenanted#{/if}";
}
