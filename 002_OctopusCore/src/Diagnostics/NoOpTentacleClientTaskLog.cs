/*
 * Implements ITentacleClientTaskLog with empty method bodies, so every Info, Verbose and Warn call
 * is accepted and discarded without output or side effects.
 */
using System;
using Octopus.Tentacle.Contracts.Logging;

namespace Octopus.Core.Diagnostics
{
    public class NoOpTentacleClientTaskLog : ITentacleClientTaskLog
    {
        public void Info(string message)
        {
        }

        public void Verbose(string message)
        {
        }

        public void Verbose(Exception exception)
        {
        }

        public void Warn(string message)
        {
        }

        public void Warn(Exception exception, string message)
        {
        }
    }
}
