/*
 * Opens disposable task log scopes by correlation id and peeks at the current one.
 */
using System;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.ServerTasks;

public interface ITaskLogStack
{
    IDisposable BeginScope(CorrelationId correlationId);
    ITaskLogScope Peek();
}
