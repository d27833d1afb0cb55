// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Annotations;

/// <summary>Marks a parameter, field or return value that is never null (a note for readers and analyzers; nothing checks it at run time).</summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue | AttributeTargets.Method | AttributeTargets.Delegate)]
public sealed class NotNullAttribute : Attribute
{
}
