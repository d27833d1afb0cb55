using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DeploymentEnvironments;

/// <summary>
/// Splits a mixed list of environment ids and names. A value with the "Environments-" prefix the
/// environments' ids are allocated with is read as an id; a name can be any text, so every non-empty
/// value is also read as a name.
/// </summary>
public static class DeploymentEnvironmentIdOrNameSplittingExtensionMethods
{
    const string IdPrefix = "Environments-";

    public static DeploymentEnvironmentIdsAndNames SplitIntoIdsAndNames(this IEnumerable<DeploymentEnvironmentIdOrName> idsOrNames)
    {
        var values = idsOrNames
            .Select(x => x?.Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var ids = values.Where(v => v.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase) && v.Length > IdPrefix.Length).ToArray();
        return new DeploymentEnvironmentIdsAndNames(ids, values);
    }
}

public sealed record DeploymentEnvironmentIdsAndNames(string[] Ids, string[] Names);
