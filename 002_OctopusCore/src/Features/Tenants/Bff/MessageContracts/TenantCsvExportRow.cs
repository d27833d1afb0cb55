/*
 * One CSV export row pairs one tenant with one project. Tags and environments each come as an id
 * array and a name array, and the missing-variables flag is nullable.
 */
namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

public record TenantCsvExportRow(
    string TenantId,
    string TenantName,
    string[] TenantTagIds,
    string[] TenantTagNames,
    string ProjectId,
    string ProjectName,
    string[] ProjectEnvironmentIds,
    string[] ProjectEnvironmentNames,
    bool? ProjectHasMissingVariables);
