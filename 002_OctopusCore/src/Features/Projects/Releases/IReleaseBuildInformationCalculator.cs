/*
 * Declares a synchronous calculation of a list of ReleasePackageVersionBuildInformation from a
 * release's selected packages and package actions, returned wrapped in an IResult.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Packages;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Octopus.Data;

namespace Octopus.Core.Features.Projects.Releases;

public interface IReleaseBuildInformationCalculator
{
    [SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
    IResult<List<ReleasePackageVersionBuildInformation>> DetermineBuildInformation(IOctopusQueryExecutor queryExecutor, Project project, string? releaseVersion, IEnumerable<IPackageStepVersion> releaseSelectedPackages, IReadOnlyList<DeploymentAction> packageActions, VariableCollection? releaseVariable);
}
