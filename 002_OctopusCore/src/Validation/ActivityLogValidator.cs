/*
 * Declares a validator for activity logs that adds no rules of its own.
 */
using Autofac;
using FluentValidation;
using Octopus.Core.Model;
using Octopus.Core.Model.Logging;

namespace Octopus.Core.Validation
{
    public class ActivityLogValidator : AbstractValidator<ActivityLog>, IDocumentValidator<ActivityLog>
    {
    }
}
