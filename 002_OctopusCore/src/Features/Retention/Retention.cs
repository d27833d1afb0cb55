/*
 * Handles changes to a space's default runbook retention policy and registers a license checker
 * with Autofac. The handler loads the stored policy by id, checks that it is a runbook default
 * policy, applies the requested strategy, saves it and returns its resource form. RetentionModule
 * maps DefaultRetentionPolicyLicenseChecker to its interface, with a new instance for each
 * resolution.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Retention;

public class ModifyDefaultRunbookRetentionPolicyCommandHandler : IHandleCommand<ModifyDefaultRunbookRetentionPolicyCommand, ModifyDefaultRetentionPolicyResponse>
{
    private readonly IDocumentStore<RetentionPolicyBase, string> retentionPolicyDocumentStore;

    public ModifyDefaultRunbookRetentionPolicyCommandHandler(IDocumentStore<RetentionPolicyBase, string> retentionPolicyDocumentStore)
    {
        this.retentionPolicyDocumentStore = retentionPolicyDocumentStore;
    }

    public async Task<ModifyDefaultRetentionPolicyResponse> Handle(ModifyDefaultRunbookRetentionPolicyCommand command, CancellationToken cancellationToken)
    {
        // Matches on the string form of the command's Id alone; SpaceId and RetentionType are not
        // part of the query.
        var retentionPolicy = await retentionPolicyDocumentStore.Query()
            .Where(retentionPolicy => retentionPolicy.Id == command.Id.ToString()).FirstOrDefaultAsync(cancellationToken);
        
        // A single pattern test covers a missing document (null) and a policy of another kind. In
        // both cases the message names the requested retention type.
        if (retentionPolicy is not SpaceDefaultRunbookRetentionPolicy defaultRetentionPolicy) throw new EntityNotFoundException($"No default retention policy found for type '{command.RetentionType}'.");

        // Only Forever and Count results are acted on below. For any other result neither modify
        // call runs, yet the policy is still saved.
        var retentionStrategy = RetentionStrategy.ToRetentionStrategy(command.Strategy.Value);
        if (retentionStrategy == RetentionStrategy.Forever)
        {
            defaultRetentionPolicy.ModifyWithForeverDefaultPolicy();
        }

        if (retentionStrategy == RetentionStrategy.Count)
        {
            // Unit and quantity are checked only for Count; with Forever they are ignored even
            // when supplied.
            Ensure.IsNotNull(command.Unit, "RetentionUnit");
            var unit = RetentionUnit.ToRetentionUnit(command.Unit);
                
            Ensure.IsNotNull(command.QuantityToKeep, "QuantityToKeep");
            // Safe to read Value here because the line before ensured the quantity is not null.
            var quantityToKeep = command.QuantityToKeep.Value;
                
            defaultRetentionPolicy.ModifyWithCountDefaultPolicy(unit, quantityToKeep);
        }

        // Persists the in-place changes before the resource is built, so the response reflects
        // what was stored.
        await retentionPolicyDocumentStore.Update(defaultRetentionPolicy, cancellationToken);

        return new ModifyDefaultRetentionPolicyResponse(defaultRetentionPolicy.ToResource());
    }
}


public class RetentionModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DefaultRetentionPolicyLicenseChecker>()
            .As<IDefaultRetentionPolicyLicenseChecker>()
            .InstancePerDependency();
    }
}
