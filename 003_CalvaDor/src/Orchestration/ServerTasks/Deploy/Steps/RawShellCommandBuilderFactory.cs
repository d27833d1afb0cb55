using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps;

// This class is a consequence of the fact that Sashimi/Pipelines uses Autofac.
// The version of Autofac withing CalvaDor does not support the T(param args) syntax yet.
public delegate IRawShellCommandBuilder RawShellCommandBuilderFactory();
