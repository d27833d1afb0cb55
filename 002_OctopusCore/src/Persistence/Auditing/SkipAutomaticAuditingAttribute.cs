/*
 * Marker placed on a document class to turn off automatic audit events.
 */
using System;

namespace Octopus.Core.Persistence.Auditing;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SkipAutomaticAuditingAttribute : Attribute
{
}
