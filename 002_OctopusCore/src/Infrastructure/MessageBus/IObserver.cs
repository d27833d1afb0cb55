/*
 * Disposable observer that begins its work when Start is called.
 */
using System;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public interface IObserver : IDisposable
    {
        void Start();
    }
}
