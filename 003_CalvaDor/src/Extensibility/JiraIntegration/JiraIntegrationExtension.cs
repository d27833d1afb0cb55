// Stand-in for the Jira issue-tracker integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.JiraIntegration;

/// <summary>Registers nothing.</summary>
public class JiraIntegrationExtension : Module
{
}
