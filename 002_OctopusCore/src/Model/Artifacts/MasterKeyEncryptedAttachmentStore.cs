/*
 * Decorates another attachment store so that attachment contents are encrypted with the master key
 * on write and decrypted on read. Key existence, deletion, the root path and direct file access
 * are forwarded unchanged to the inner store. Only Get, Put and PutAsync transform the data:
 * writes wrap the caller's plaintext in a ciphertext-producing stream before handing it to the
 * inner store, and reads wrap the stored stream in a plaintext-producing one.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Artifacts;

public class MasterKeyEncryptedAttachmentStore : IEncryptedAttachmentStore
{
    readonly IAttachmentStore inner;
    readonly IMasterKeyEncryption encryption;

    public MasterKeyEncryptedAttachmentStore(IAttachmentStore inner, IMasterKeyEncryption encryption)
    {
        this.inner = inner;
        this.encryption = encryption;
    }

    public string RootDirectoryPath => inner.RootDirectoryPath;

    public bool Exists(string attachmentKey)
    {
        return inner.Exists(attachmentKey);
    }

    public void Delete(string attachmentKey)
    {
        inner.Delete(attachmentKey);
    }

    public async Task DeleteAsync(string attachmentKey, CancellationToken cancellationToken)
    {
        await inner.DeleteAsync(attachmentKey, cancellationToken);
    }

    public Stream? Get(string attachmentKey)
    {
        var ciphertextStream = inner.Get(attachmentKey);
        // A missing attachment returns null instead of throwing, and the caller owns and must
        // dispose the decrypting stream that is returned.
        if (ciphertextStream == null) return null;

        return encryption.ReadAsPlaintext(ciphertextStream);
    }

    public ReplaceStatus Put(string attachmentKey, Stream plaintextBody)
    {
        // The encrypting stream is disposed only after the inner Put has consumed it, and the
        // caller's plaintext stream is left for the caller to dispose.
        using var encryptedStream = encryption.ReadAsCiphertext(plaintextBody);
        return inner.Put(attachmentKey, encryptedStream);
    }

    public async Task<ReplaceStatus> PutAsync(string attachmentKey, Stream plaintextBody, CancellationToken cancellationToken)
    {
        var encryptedStream = encryption.ReadAsCiphertext(plaintextBody);
        try
        {
            return await inner.PutAsync(attachmentKey, encryptedStream, cancellationToken);
        }
        finally
        {
            // The encrypting stream is disposed asynchronously whether the inner write succeeds,
            // fails or is cancelled.
            if (encryptedStream != null)
            {
                await encryptedStream.DisposeAsync();
            }
        }
    }

    public async Task ActOnFileDirectly(string attachmentKey, Func<string, CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        // The action gets the inner store's file directly, so this class applies no decryption to
        // what it reads there.
        await inner.ActOnFileDirectly(attachmentKey, action, cancellationToken);
    }

    public TResult QueryFileDirectly<TResult>(string attachmentKey, Func<string, TResult> action)
    {
        return inner.QueryFileDirectly(attachmentKey, action);
    }
}
