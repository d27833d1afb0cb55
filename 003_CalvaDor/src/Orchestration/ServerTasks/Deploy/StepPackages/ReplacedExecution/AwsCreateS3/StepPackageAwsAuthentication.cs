/*
 * Models the authentication block of version 2 aws-s3-create-bucket inputs: a credentials part
 * with a type and an account, and a role part with a type and the assume-role settings.
 */
using Newtonsoft.Json;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution.AwsCreateS3
{
    public class StepPackageAwsAuthentication
    {
        /// <summary>
        /// Credentials and Role start as empty objects, so when the block is omitted the mapper can
        /// still read their Type without a null check.
        /// </summary>
        [JsonProperty("credentials")]
        public StepPackageAwsCredentials Credentials { get; set; } = new();
        [JsonProperty("role")]
        public StepPackageAwsRole Role { get; set; } = new();
    }

    public class StepPackageAwsCredentials
    {
        [JsonProperty("type")]
        public string? Type { get; set; }
        [JsonProperty("account")]
        public string? Account { get; set; }
    }

    public class StepPackageAwsRole
    {
        [JsonProperty("type")]
        public string? Type { get; set; }
        [JsonProperty("arn")]
        public string? Arn { get; set; }
        [JsonProperty("sessionName")]
        public string? SessionName { get; set; }
        [JsonProperty("sessionDuration")]
        public int? SessionDuration { get; set; }
        [JsonProperty("externalId")]
        public string? ExternalId { get; set; }
    }
}
