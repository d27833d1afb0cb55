/*
 * JSON input shapes for the aws-s3-create-bucket step package: shared fields sit in a base class,
 * version 1 gives the account as a plain id, and version 2 gives a nested authentication object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution.AwsCreateS3
{
    public abstract class BaseAwsCreateS3StepPackageInputs
    {
        [JsonProperty("bucketName")]
        public string BucketName { get; set; }
        [JsonProperty("region")]
        public string Region { get; set; }
        [JsonProperty("cloudFormationStackName")]
        public string CloudFormationStackName { get; set; }
        [JsonProperty("objectWriterOwnership")]
        public bool ObjectWriterOwnerShip { get; set; }
        [JsonProperty("publicAccess")]
        public bool PublicAccess { get; set; }

        /// <summary>
        /// Initialised to an empty list, so an omitted tags field maps to an empty JSON array
        /// rather than null.
        /// </summary>
        [JsonProperty("tags")]
        public List<KeyValuePair<string, string>> Tags { get; set; } = new();
    }
    public class AwsCreateS3StepPackageInputsV1 : BaseAwsCreateS3StepPackageInputs
    {
        [JsonProperty("awsAccount")]
        public string? AwsAccount { get; set; }
    }
    public class AwsCreateS3StepPackageInputsV2 : BaseAwsCreateS3StepPackageInputs
    {
        [JsonProperty("authentication")]
        public StepPackageAwsAuthentication Authentication { get; set; } = new();
    }
}
