/*
 * Validation error for a tenant variable that exists but could not be updated; ConflictingIds are
 * listed in the user message next to the template.
 */
using System.Collections.Generic;
using Octopus.Core.Features.ActionTemplates.MessageContracts;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public class ConflictingPropertiesException : TenantVariableValidationException
{
    public ConflictingPropertiesException(
        ActionTemplateParameterId templateId,
        IReadOnlyCollection<string> conflictingIds) : base(templateId)
    {
        ConflictingIds = conflictingIds;
    }

    public IReadOnlyCollection<string> ConflictingIds { get; }
}
