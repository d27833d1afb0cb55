// Stand-in for the AWS step integration library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Aws.UploadS3.Validation;

/// <summary>
/// The package options of an "upload to S3 bucket" step, as stored in the step's
/// "Octopus.Action.Aws.S3.PackageOptions" property (JSON). Values are kept as the step stored them.
/// </summary>
public class S3FileSelectionProperties
{
    /// <summary>How the bucket key is chosen (the name of the behaviour, as the step stored it).</summary>
    public string? BucketKeyBehaviour { get; set; }

    /// <summary>File patterns whose variables are substituted before upload; empty when none.</summary>
    public string? VariableSubstitutionPatterns { get; set; }

    /// <summary>File patterns whose structured (JSON/YAML/XML) variables are replaced; empty when none.</summary>
    public string? StructuredVariableSubstitutionPatterns { get; set; }
}
