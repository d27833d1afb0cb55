/*
 * Exposes an HTTP POST endpoint that migrates inputs for a given step package id and version. It
 * sends the bound command through the mediator's Do pipeline and returns the handler's response,
 * and it is marked ExperimentalApi like several of the signing endpoints.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.StepPackages.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.StepPackages;

[ExperimentalApi]
public class MigrateStepPackageInputsController(IMediator mediator) : SystemScopedApiController
{
    [HttpPost("steps/{stepPackageId}/{stepPackageVersion}/migrate-inputs")]
    public async Task<MigrateStepPackageInputsResponse> MigrateStepPackageInputs(MigrateStepPackageInputsCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<MigrateStepPackageInputsCommand, MigrateStepPackageInputsResponse>(command, cancellationToken);
    }
}
