/*
 * Lists the AWS action variable names for credentials, region, instance-role and assume-role
 * options, S3 upload settings, and CloudFormation stack and change-set settings. The constants
 * come from two classes that are both named SpecialVariables, and the alias keeps them apart. The
 * Amazon access and secret keys come from Octopus.Variables.Special, and the other constant
 * entries come from the Sashimi AWS accounts class.
 */
using Octopus.Variables.Special;
using AwsSpecialVariables = CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public static class IgnoredAwsVariables
{
    /// <summary>
    /// The S3 and CloudFormation entries are plain string literals, so the compiler does not check
    /// them against any constant, and one of them sits under Octopus.Features rather than
    /// Octopus.Action.Aws. The field is a static array that is not readonly, so every reader shares
    /// the same instance and any write to it is seen by all of them.
    /// </summary>
    public static string[] AwsVariablesToIgnore =
    {
        AwsSpecialVariables.Action.Aws.UseInstanceRole,
        AwsSpecialVariables.Action.Aws.AwsRegion,
        AwsSpecialVariables.Action.Aws.AssumeRole,
        AwsSpecialVariables.Action.Aws.AccountId,
        SpecialVariables.Action.Amazon.SecretKey,
        SpecialVariables.Action.Amazon.AccessKey,
        AwsSpecialVariables.Action.Aws.AssumedRoleArn,
        AwsSpecialVariables.Action.Aws.AssumedRoleSession,
        AwsSpecialVariables.Action.Aws.AssumeRoleSessionDurationSeconds,
        AwsSpecialVariables.Action.Aws.IamCapabilities,
        AwsSpecialVariables.Action.Aws.AssumeRoleExternalId,

        "Octopus.Action.Aws.S3.BucketName",
        "Octopus.Action.Aws.S3.TargetMode",
        "Octopus.Action.Aws.S3.FileSelections",
        "Octopus.Action.Aws.S3.PackageOptions",
        "Octopus.Action.Aws.CloudFormationStackName",
        "Octopus.Action.Aws.WaitForCompletion",
        "Octopus.Action.Aws.TemplateSource",
        "Octopus.Action.Aws.CloudFormationTemplate",
        "Octopus.Action.Aws.CloudFormationTemplateParametersRaw",
        "Octopus.Action.Aws.CloudFormationTemplateS3URL",
        "Octopus.Action.Aws.CloudFormationParametersS3URL",
        "Octopus.Action.Aws.CloudFormationTemplateParameters",
        "Octopus.Action.Aws.CloudFormation.ChangeSet.Name",
        "Octopus.Features.CloudFormation.ChangeSet.Feature",
        "Octopus.Action.Aws.CloudFormation.ChangeSet.Arn",
        "Octopus.Action.Aws.CloudFormation.RoleArn",
        "Octopus.Action.Aws.CloudFormation.ChangeSet.Defer",
        "Octopus.Action.Aws.CloudFormation.ChangeSet.GenerateName",
        "Octopus.Action.Aws.CloudFormation.Tags",
        "Octopus.Action.Aws.DisableRollback"
    };
}
