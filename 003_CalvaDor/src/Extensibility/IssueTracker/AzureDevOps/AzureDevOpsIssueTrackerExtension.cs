// Stand-in for the Azure DevOps issue-tracker integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.IssueTracker.AzureDevOps;

/// <summary>Registers nothing.</summary>
public class AzureDevOpsIssueTrackerExtension : Module
{
}
