/*
 * Declares storage for attachment bodies addressed by string keys under a root directory path. It
 * offers existence checks, stream reads, synchronous and asynchronous puts and deletes, and
 * callbacks that receive a string for working on the file directly. Puts report a ReplaceStatus.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Artifacts;

public interface IAttachmentStore
{
    string RootDirectoryPath { get; }

    bool Exists(string attachmentKey);
    Stream Get(string attachmentKey);
    ReplaceStatus Put(string attachmentKey, Stream body);
    Task<ReplaceStatus> PutAsync(string attachmentKey, Stream body, CancellationToken cancellationToken);
    Task ActOnFileDirectly(string attachmentKey, Func<string, CancellationToken, Task> action, CancellationToken cancellationToken);
    TResult QueryFileDirectly<TResult>(string attachmentKey, Func<string, TResult> action);
    void Delete(string attachmentKey);
    Task DeleteAsync(string attachmentKey, CancellationToken cancellationToken);
}
