// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
// The library's live-status feature (its monitor cache, mappers and the handlers behind them) builds on
// the server's own types and is not rebuilt here: this module is a plain stand-in that registers
// nothing, so the server's container can be built without it.
using Autofac;

namespace Octopus.Observability;

public class ObservabilityModule : Module
{
}
