namespace CalvaDor.Extensibility.Sashimi.Aws.Accounts;

/// <summary>
/// Names of the variables that the AWS steps read for their account and role. The names follow
/// the ones the server's own lists spell out beside these constants ("Octopus.Action.Aws.Region",
/// "Octopus.Action.Aws.AssumeRole", "Octopus.Action.AwsAccount.Variable",
/// "Octopus.Action.AwsAccount.UseInstanceRole", "Octopus.Action.Aws.IamCapabilities", ...).
/// </summary>
public static class SpecialVariables
{
    public static class Action
    {
        public static class Aws
        {
            public const string AccountId = "Octopus.Action.AwsAccount.Variable";
            public const string UseInstanceRole = "Octopus.Action.AwsAccount.UseInstanceRole";
            public const string AwsRegion = "Octopus.Action.Aws.Region";
            public const string AssumeRole = "Octopus.Action.Aws.AssumeRole";
            public const string AssumedRoleArn = "Octopus.Action.Aws.AssumedRoleArn";
            public const string AssumedRoleSession = "Octopus.Action.Aws.AssumedRoleSession";
            public const string AssumeRoleSessionDurationSeconds = "Octopus.Action.Aws.AssumeRoleSessionDurationSeconds";
            public const string IamCapabilities = "Octopus.Action.Aws.IamCapabilities";
            public const string AssumeRoleExternalId = "Octopus.Action.Aws.AssumeRoleExternalId";
        }
    }
}
