/*
 * Records which package options an Upload To S3 Bucket step used. The anonymized project and step
 * ids are stored together with a fixed "Success" status. The bucket key behaviour is stored as its
 * enum name, and two "True"/"False" strings show whether plain and structured variable
 * substitution patterns were set.
 */
using Octopus.Aws.UploadS3.Validation;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class UploadS3BucketPackageOptionsUsageEvent : UserBehaviouralAnalyticsEvent
{
    public UploadS3BucketPackageOptionsUsageEvent(UserId userId,
        ProjectId projectId,
        string stepId,
        S3FileSelectionProperties packageOptions,
        DateTimeOffset time) : base("Upload To S3 Bucket - Package Option Usages", userId, time)
    {

        SetEventProperty("Resource Type", "Upload To S3 Bucket Step")
            .SetAnonymizedEventProperty("Project Id",projectId.Value)
            .SetAnonymizedEventProperty("Step Id", stepId)
            .SetEventProperty("Status", "Success")
            .SetEventProperty("Package Option", packageOptions.BucketKeyBehaviour.ToString())
            .SetEventProperty("Using Variable Substitution", (!packageOptions.VariableSubstitutionPatterns.IsNullOrEmpty()).ToString())
            .SetEventProperty("Using Structured Variable Substitution", (!packageOptions.StructuredVariableSubstitutionPatterns.IsNullOrEmpty()).ToString());
    }
}
