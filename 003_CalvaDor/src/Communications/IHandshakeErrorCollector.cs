/*
 * Receives the outcome of each handshake with a machine: either the failure exception or a success
 * notice.
 */
using System;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Communications
{
    public interface IHandshakeErrorCollector
    {
        void OnHandshakeError(Machine machine, Exception error);
        void OnHandshakeSuccess(Machine machine);
    }
}
