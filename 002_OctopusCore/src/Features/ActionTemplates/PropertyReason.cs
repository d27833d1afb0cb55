/*
 * Read-only pair of a property name and a reason, carried by ManualMergeRequiredResult.
 */
namespace Octopus.Core.Features.ActionTemplates;

public class PropertyReason
{
    public PropertyReason(string propertyName, string reason)
    {
        PropertyName = propertyName;
        Reason = reason;
    }

    public string PropertyName { get; }
    public string Reason { get; }
}
