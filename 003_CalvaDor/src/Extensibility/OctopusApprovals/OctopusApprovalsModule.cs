// Stand-in for the approvals service integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.OctopusApprovals;

/// <summary>Registers nothing.</summary>
public class OctopusApprovalsModule : Module
{
}
