/*
 * Brings the certificate usages read models in line with a project's or library variable set's
 * current variables whenever their declarations change. It loads the variable set by a key derived
 * from the event's owner id and finds the read models that already list this owner. It then
 * collects the certificate ids held by the set's certificate variables and fetches their read
 * models through the provider. The difference between these two lists decides which models gain
 * the usage and which lose it, each one saved through the document store.
 */
using System.Diagnostics;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.VariableSets.Events;
using CertificateUsageReferrerType = Octopus.Core.Model.Certificates.CertificateUsageReferrerType;
using VariableType = Octopus.Variables.VariableType;

namespace Octopus.Core.Features.Variables.Rules.WhenVariableSetDeclarationsAreChanged;

[Endpoint("CoreEndpoint")]
internal class UpdateCertificateUsageReadModels : IHandleMessages<VariableSetDeclarationsChangedEvent>
{
    readonly IOctopusDbContextProvider dbContextProvider;
    readonly ICertificateUsagesReadModelProvider readModelProvider;
    readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;

    public UpdateCertificateUsageReadModels(
        IDocumentStore<CertificateUsagesReadModel, string> readModelStore,
        ICertificateUsagesReadModelProvider readModelProvider,
        IOctopusDbContextProvider dbContextProvider)
    {
        this.dbContextProvider = dbContextProvider;
        this.readModelProvider = readModelProvider;
        this.readModelStore = readModelStore;
    }

    public async Task Handle(VariableSetDeclarationsChangedEvent e, IMessageHandlerContext context)
    {
        Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");

        var dbContext = await dbContextProvider.GetAsync(context.CancellationToken);

        // FindAsync looks up by primary key and returns null when no row has the derived key.
        var variableSet = await dbContext.Set<VariableSet>().FindAsync([VariableSetDatabaseId.DeriveFromOwnerId(e.OwnerId)], context.CancellationToken);

        // A null variable set also fails this pattern, so a missing set and any owner type other
        // than Project or LibraryVariableSet both end the handler early.
        if (variableSet?.OwnerType is not (VariableSetOwnerType.Project or VariableSetOwnerType.LibraryVariableSet))
        {
            return;
        }

        var referrerType = variableSet.OwnerType.ToCertificateUsageReferrerType();
        var referrerId = variableSet.OwnerId;

        var currentReadModels = await readModelStore.Query()
            .Where(rm => rm.Usages.Any(u => u.ReferrerType == referrerType && u.ReferrerId == referrerId))
            .ToListAsync(context.CancellationToken);

        // Only certificate-typed variables with a non-blank value count, and ToCertificateId is
        // reached only after that filter. ToHashSet drops duplicates, so two variables holding the
        // same certificate give one id.
        var certificateIds = variableSet.Variables
            .Where(v => !string.IsNullOrWhiteSpace(v.Value) && v.Type == VariableType.Certificate)
            .Select(v => v.Value.ToCertificateId())
            .ToHashSet();

        var upstreamReadModels = await readModelProvider.TryGetMany(certificateIds, context.CancellationToken);

        // Except uses the read model type's equality. For example, current {A, B} and upstream {B,
        // C} add the usage to C, remove it from A and leave B untouched.
        var modelsToAddUsage = upstreamReadModels.Except(currentReadModels);
        var toRemove = currentReadModels.Except(upstreamReadModels);

        // Additions are saved before removals, one Update call per model.
        foreach (var readModel in modelsToAddUsage)
        {
            readModel.AddUsage(referrerType, referrerId);
            await readModelStore.Update(readModel, context.CancellationToken);
        }

        foreach (var readModel in toRemove)
        {
            readModel.RemoveUsage(referrerType, referrerId);
            await readModelStore.Update(readModel, context.CancellationToken);
        }
    }
}
