/*
 * Errors tied to an owner, meaning a project or a library variable set, on top of a template
 * parameter id. The four subclasses add no data: their type alone selects the message wording in
 * BuildExceptionMessages. GetOwnerIds collects OwnerId from all of them for the owner name lookup.
 */
using Octopus.Core.Features.ActionTemplates.MessageContracts;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public class TenantVariableOwnerException : TenantVariableValidationException
{
    public TenantVariableOwnerException(ActionTemplateParameterId templateId,
        string ownerId) : base(templateId)
    {
        OwnerId = ownerId;
    }

    public string OwnerId { get; }
}

/// <summary>
/// Each subclass forwards its project or variable set id to OwnerId.
/// </summary>
public class InvalidProjectException : TenantVariableOwnerException
{
    public InvalidProjectException(ActionTemplateParameterId templateId,
        string projectId) : base(templateId, projectId)
    {
    }
}

public class InvalidVariableSetException : TenantVariableOwnerException
{
    public InvalidVariableSetException(ActionTemplateParameterId templateId,
        string variableSetId) : base(templateId, variableSetId)
    {
    }
}

public class InvalidProjectTemplateException : TenantVariableOwnerException
{
    public InvalidProjectTemplateException(ActionTemplateParameterId templateId,
        string projectId) : base(templateId, projectId)
    {
    }
}

public class InvalidVariableSetTemplateException : TenantVariableOwnerException
{
    public InvalidVariableSetTemplateException(ActionTemplateParameterId templateId,
        string variableSetId) : base(templateId, variableSetId)
    {
    }
}
