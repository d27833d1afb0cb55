/*
 * A domain error raised when a step's process template cannot be found, with the step's name
 * placed into the message.
 */
using FluentValidation.Results;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ProcessTemplates;

public class ProcessTemplateNotFoundException : DomainException
{
    /// <summary>
    /// The single placeholder is filled with the step name through string.Format.
    /// </summary>
    const string FormatMessage = "Could not find process template for step {0}";

    public ProcessTemplateNotFoundException(string stepName)
        : base(string.Format(FormatMessage, stepName))
    {
    }
}
