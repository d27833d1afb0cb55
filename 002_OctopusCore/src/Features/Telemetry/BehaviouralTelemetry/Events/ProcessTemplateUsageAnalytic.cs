/*
 * Holds one process template's id, version and latest flag; only the id is anonymized when sent.
 */
using System;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
  public class ProcessTemplateUsageAnalytic
  {
    public bool IsLatest { get; set; }
    public string Id { get; set; } = String.Empty;
    public string Version { get; set; } = String.Empty;
  }
}
