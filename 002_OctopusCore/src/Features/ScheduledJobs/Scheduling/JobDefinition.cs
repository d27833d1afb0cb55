/*
 * Describes a schedulable job by its concrete type, named after that type and enabled by default.
 */
using System;
using System.ComponentModel;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

public class JobDefinition
{
    public Type ConcreteType { get; set; }
    public virtual string Name => ConcreteType.Name;
    [DefaultValue(true)]
    public bool IsEnabled { get; set; } = true;
}
