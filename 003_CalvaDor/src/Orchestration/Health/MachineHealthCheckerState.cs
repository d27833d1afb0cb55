/*
 * Holds one machine's health-check record and its contact timeout.
 */
using System;

namespace CalvaDor.Orchestration.Health
{
    public class MachineHealthCheckerState
    {
        public TimeSpan MachineContactTimeout { get; set; }
        public MachineHealthCheck Machine { get; set; }
    }
}
