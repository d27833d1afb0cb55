/*
 * Disposes existing log writers. One variant returns a disposable lock that stops a new writer
 * being created until it is released.
 */
using System;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.Logging;

public interface IFileBasedWriterLock
{
    IDisposable DisposeExistingWriterAndAcquireALockThatBlocksANewWriterFromBeingCreated(RootCorrelationId rootCorrelationId);
    void DisposeExistingWriter(CorrelationId correlationId);
}
