/*
 * Root of the validation errors: each carries the template parameter id, which the message builder
 * resolves to a variable name; DuplicateUnscopedVariableException needs nothing more.
 */
using System;
using Octopus.Core.Features.ActionTemplates.MessageContracts;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public abstract class TenantVariableValidationException : Exception
{
    protected TenantVariableValidationException(ActionTemplateParameterId templateId)
    {
        TemplateId = templateId;
    }

    public ActionTemplateParameterId TemplateId { get; }
}

public class DuplicateUnscopedVariableException : TenantVariableValidationException
{
    public DuplicateUnscopedVariableException(ActionTemplateParameterId templateId) : base(templateId)
    {
    }
}
