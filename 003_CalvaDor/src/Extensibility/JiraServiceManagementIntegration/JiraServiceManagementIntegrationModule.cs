// Stand-in for the Jira Service Management integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.JiraServiceManagementIntegration;

/// <summary>Registers nothing.</summary>
public class JiraServiceManagementIntegrationModule : Module
{
}
