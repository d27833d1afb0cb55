/*
 * Stages of a package upload; Initial, the first member, is the default value.
 */
namespace CalvaDor.Orchestration.PackageUpload
{
    public enum PackageUploadStatus
    {
        Initial,
        CheckingPresence,
        Uploading,
        Storing,
    }
}
