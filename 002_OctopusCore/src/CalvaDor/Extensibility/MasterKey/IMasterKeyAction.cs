namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// One kind of stored secret that follows the master key: a rotation re-encrypts it with the new
/// key, a reset (when the old key is lost) scrubs it.
/// </summary>
public interface IMasterKeyAction
{
    Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken);

    Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken);
}

/// <summary>
/// A master key action on files rather than documents: it stages the files it writes, and they
/// take the place of the old ones only once the database changes are committed.
/// </summary>
public interface IFileSystemMasterKeyAction : IMasterKeyAction
{
    Task CommitStagedAttachments(CancellationToken cancellationToken);

    Task DeleteStagedAttachments(CancellationToken cancellationToken);
}
