using System.IO;
using Octopus.Core.Model;

namespace Octopus.Core.Features.MasterKey.Actions;

public abstract partial class AbstractEncryptedAttachmentsMasterKeyAction<TModel>
{
    // Staged copies are saved under the rotation staging folder with their keys relative to the
    // store root, so the model's own folder reappears inside it; that folder is what a commit moves
    // in place of the attachments directory.
    static string StagingDirectoryName => Path.Combine(RotationStagingDirectoryName, TModel.EncryptedAttachmentDirectoryName);

    /// <summary>
    /// The directory under the store root that holds the attachments of this model type.
    /// </summary>
    string GetAttachmentsDirectoryPath()
    {
        return Path.Combine(masterKeyEncryptedAttachmentStore.RootDirectoryPath, TModel.EncryptedAttachmentDirectoryName);
    }
}
