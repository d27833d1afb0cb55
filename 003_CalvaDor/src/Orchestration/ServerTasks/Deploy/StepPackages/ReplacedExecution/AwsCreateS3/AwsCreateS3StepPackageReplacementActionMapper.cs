/*
 * Maps version 1 and version 2 inputs of the aws-s3-create-bucket step package onto the properties
 * of the Octopus.AwsCreateS3 action. Each mapper deserializes the input JObject into its version's
 * input class and writes one entry per setting into a fresh MappedDelta through the inherited
 * AddMappedDelta. Both versions write the same bucket, region, stack name, access, ownership and
 * tag entries, and they differ only in how the AWS account and role are supplied.
 * StepPackageProcessTransformer picks between the mappers by action type and major version, so
 * each pair of those values must belong to only one mapper.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.Extensibility.Sashimi.Aws.Accounts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution.AwsCreateS3
{
    internal class AwsCreateS3V1StepPackageReplacementActionMapper : BaseStepPackageReplacementActionMapper, IStepPackageReplacementActionMapper
    {
        public override string StepPackageActionType => "aws-s3-create-bucket";
        public override int StepPackageMajorVersion => 1;
        public override string RedirectedActionType => "Octopus.AwsCreateS3";

        protected override MappedDelta MapInputsFromStepPackage(JObject inputsJObject, VariableCollection variables)
        {
            var mappedDelta = new MappedDelta(new PropertiesDictionary(), new VariableCollection());
            // A null deserialization result is turned into a JsonException here instead of failing
            // later on a null reference.
            var inputs = inputsJObject.ToObject<AwsCreateS3StepPackageInputsV1>() ?? throw new JsonException("Failed to deserialize step package inputs");

            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.BucketName", inputs.BucketName);
            AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AwsRegion, inputs.Region);
            // A null, empty or whitespace stack name falls back to
            // AwsCreateS3Properties.CloudFormationStackDefaultName.
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.CloudFormationStackName",
                           string.IsNullOrWhiteSpace(inputs.CloudFormationStackName)
                               ? AwsCreateS3Properties.CloudFormationStackDefaultName
                               : inputs.CloudFormationStackName);
            // Booleans are written with bool.ToString, giving "True" or "False".
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.PublicAccess", inputs.PublicAccess.ToString());
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.ObjectWriterOwnership", inputs.ObjectWriterOwnerShip.ToString());
            // Tags are stored as a JSON string; Newtonsoft writes each KeyValuePair as an object,
            // so a tag env=prod becomes [{"Key":"env","Value":"prod"}].
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.CloudFormation.Tags", JsonConvert.SerializeObject(inputs.Tags));
            AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AccountId, inputs.AwsAccount);

            return mappedDelta;
        }
    }

    internal class AwsCreateS3V2StepPackageReplacementActionMapper : BaseStepPackageReplacementActionMapper, IStepPackageReplacementActionMapper
    {
        public override string StepPackageActionType => "aws-s3-create-bucket";
        public override int StepPackageMajorVersion => 2;
        public override string RedirectedActionType => "Octopus.AwsCreateS3";

        protected override MappedDelta MapInputsFromStepPackage(JObject inputsJObject, VariableCollection variables)
        {
            var mappedDelta = new MappedDelta(new PropertiesDictionary(), new VariableCollection());
            var inputs = inputsJObject.ToObject<AwsCreateS3StepPackageInputsV2>() ?? throw new JsonException("Failed to deserialize step package inputs");

            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.BucketName", inputs.BucketName);
            AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AwsRegion, inputs.Region);
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.CloudFormationStackName",
                           string.IsNullOrWhiteSpace(inputs.CloudFormationStackName)
                               ? AwsCreateS3Properties.CloudFormationStackDefaultName
                               : inputs.CloudFormationStackName);
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.PublicAccess", inputs.PublicAccess.ToString());
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.S3.ObjectWriterOwnership", inputs.ObjectWriterOwnerShip.ToString());
            AddMappedDelta(mappedDelta, "Octopus.Action.Aws.CloudFormation.Tags", JsonConvert.SerializeObject(inputs.Tags));
            AddMappedAwsAuthentication(mappedDelta, inputs.Authentication);

            return mappedDelta;
        }

        /// <summary>
        /// The account id is written only for the "account" and "oidcAccount" credential types; any
        /// other type, including null, adds no account id. An "assumeRole" role writes the flag as
        /// True plus its ARN, session name, duration and external id, while every other role type
        /// writes only the flag, as False.
        /// </summary>
        private static void AddMappedAwsAuthentication(MappedDelta mappedDelta, StepPackageAwsAuthentication awsAuthentication)
        {
            var credentialsType = awsAuthentication.Credentials.Type;
            switch (credentialsType)
            {
                case "account":
                case "oidcAccount":
                    AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AccountId, awsAuthentication.Credentials.Account);
                    break;
            }

            var roleType = awsAuthentication.Role;
            if (roleType.Type == "assumeRole")
            {
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumeRole, bool.TrueString);
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumedRoleArn, roleType.Arn);
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumedRoleSession, roleType.SessionName);
                // SessionDuration is a nullable int, so a missing duration is written as an empty
                // string.
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumeRoleSessionDurationSeconds, roleType.SessionDuration.ToString());
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumeRoleExternalId, roleType.ExternalId);
            }
            else
            {
                AddMappedDelta(mappedDelta, SpecialVariables.Action.Aws.AssumeRole, bool.FalseString);
            }
        }
    }
}
