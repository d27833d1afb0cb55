/*
 * Registers a dashboard configuration validator without rules of its own, so it reports no
 * failures of its own.
 */
using FluentValidation;
using Octopus.Core.Model.Dashboards;

namespace Octopus.Core.Validation;

public class DashboardConfigurationValidator : AbstractValidator<DashboardConfiguration>, IDocumentValidator<DashboardConfiguration>
{
}
