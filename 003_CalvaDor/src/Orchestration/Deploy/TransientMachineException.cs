/*
 * Exception that carries the Machine a transient error was detected on, wrapping the underlying
 * exception under a fixed message.
 */
using System;
using Octopus.Core.Model.Environments;

namespace CalvaDor.Orchestration.Deploy
{
    public class TransientMachineException : Exception
    {
        public TransientMachineException(Machine machine, Exception innerException) : base("A transient machine error has been detected", innerException)
        {
            Machine = machine;
        }
        
        public Machine Machine { get; }
    }
}
