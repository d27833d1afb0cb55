/*
 * Turns a tenant variable validation result into user-facing messages, swapping raw ids for
 * readable names. Map first collects the distinct template, owner and environment ids that the
 * errors mention. It resolves each set to an id-to-name dictionary: template names come from the
 * connected templates passed in, and owner and environment names come from document stores. All
 * three go to BuildExceptionMessages. A lookup is an empty dictionary when nothing needs
 * resolving, and ids missing from a lookup are printed as they are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.Variables.Validation;

public class TenantVariableExceptionErrorMapper(
    IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
    IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore)
{
    public async Task<string[]> Map(
        TenantVariableSetOwnerType ownerType,
        TenantVariableValidationResult result,
        IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates,
        CancellationToken ct)
    {
        // Built from memory, so it needs no await; the stores are then queried one after another,
        // owners before environments.
        var templatesLookup = GetPostedTemplatesLookup(result, connectedTemplates);

        var ownersLookup = await GetPostedOwnersLookup(ownerType, result, ct);

        var environmentsLookup = await GetPostedEnvironmentsLookup(result, ct);

        return result.BuildExceptionMessages(templatesLookup, ownersLookup, environmentsLookup);
    }

    private async Task<IReadOnlyDictionary<string, string>?> GetPostedOwnersLookup(TenantVariableSetOwnerType ownerType,
        TenantVariableValidationResult result, CancellationToken ct)
    {
        var invalidOwners = result.GetOwnerIds();
        // Skips the store query when no error carries an owner id.
        if (invalidOwners.IsNullOrEmpty())
        {
            return new Dictionary<string, string>();
        }

        // The owner type decides which store the owner ids are looked up in; any other type leaves
        // owners unnamed, so messages show their ids.
        switch (ownerType)
        {
            case TenantVariableSetOwnerType.Project:
                var projects = await projectDocumentStore.TryGetManyAsync(invalidOwners, ct);

                return projects.ToDictionary(p => p.Id, p => p.Name);

            case TenantVariableSetOwnerType.LibraryVariableSet:

                var variableSets = await libraryVariableSetDocumentStore.TryGetManyAsync(invalidOwners.ToList(), ct);

                return variableSets.ToDictionary(p => p.Id, p => p.Name);

            default:
                return new Dictionary<string, string>();
        }
    }

    private async Task<IReadOnlyDictionary<string, string>?> GetPostedEnvironmentsLookup(
        TenantVariableValidationResult result, CancellationToken ct)
    {
        var invalidEnvironments = result.GetEnvironmentIds();
        if (invalidEnvironments.IsNullOrEmpty())
        {
            return new Dictionary<string, string>();
        }

        // Filters in the query by the distinct ids the scope errors carry, mapping each
        // environment found to its name.
        return await environmentDocumentStore.Query()
            .Where(e => invalidEnvironments.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.Name, ct);
    }

    private IReadOnlyDictionary<string, string>? GetPostedTemplatesLookup(
        TenantVariableValidationResult result,
        IReadOnlyDictionary<string, IReadOnlyList<ActionTemplateParameter>> connectedTemplates)
    {
        var invalidTemplates = result.GetTemplateIds();
        if (invalidTemplates.IsNullOrEmpty())
        {
            return new Dictionary<string, string>();
        }

        // Flattens every connected template list and keeps only parameters whose id appears in the
        // errors, mapping id to VariableName.
        var allInvalidCustomTemplates =
            connectedTemplates.Values.SelectMany(ct => ct.Where(t => invalidTemplates.Contains(t.Id))).ToList();

        if (!allInvalidCustomTemplates.IsNullOrEmpty())
        {
            return allInvalidCustomTemplates.ToDictionary(t => t.Id, t => t.VariableName);
        }

        return new Dictionary<string, string>();
    }
}
