/*
 * Describes one audit stream destination, which reports its kind, can be deep-cloned and compared
 * for equality, and adds its own Serilog sink to a logger configuration.
 */
using Octopus.Data.Model.Cloning;
using Serilog;

namespace Octopus.Core.Auditing.AuditStream;

public interface IAuditStreamConfiguration : IDeepCloneable<IAuditStreamConfiguration>, IEquatable<IAuditStreamConfiguration>
{
    AuditStreamConfigurationType Type { get; }
    LoggerConfiguration ConfigureLogSink(Serilog.Configuration.LoggerSinkConfiguration sinkConfiguration);
}
