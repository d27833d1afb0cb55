/*
 * Response returning a templated project's parameter values after a Git-route change; the
 * protected empty constructor serves deserialization, leaving the property null until set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class ModifyTemplatedProjectParameterValuesInGitResponse(TemplatedProjectParameterValuesResource parameterValues) : IResponse
{
    protected ModifyTemplatedProjectParameterValuesInGitResponse() : this(null!)
    {
    }

    [Required] public TemplatedProjectParameterValuesResource ParameterValues { get; set; } = parameterValues;
}
