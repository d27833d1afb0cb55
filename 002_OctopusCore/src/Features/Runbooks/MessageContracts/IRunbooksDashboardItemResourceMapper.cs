/*
 * Maps one runbooks dashboard item to its resource form. Nullable reference annotations are turned
 * on for this file.
 */
#nullable enable
using Octopus.Core.Model.Dashboards;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.Runbooks.MessageContracts;

public interface IRunbooksDashboardItemResourceMapper
{
    RunbooksDashboardItemResource Convert(RunbooksDashboardItem item);
}
