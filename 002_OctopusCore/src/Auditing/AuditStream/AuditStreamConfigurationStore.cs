/*
 * Reads and writes the audit stream settings document through the general configuration store,
 * always under AuditStreamConfiguration.SingletonId. Set replaces the whole document. The smaller
 * helpers each read or change one property through the base class's GetProperty and SetProperty.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Auditing.AuditStream;

public class AuditStreamConfigurationStore
    (IConfigurationStore configurationStore)
    : ConfigurationDocumentStore<AuditStreamConfiguration>(configurationStore), IAuditStreamConfigurationStore
{
    public override string Id => AuditStreamConfiguration.SingletonId;

    public async Task Set(AuditStreamConfiguration auditStreamConfiguration, CancellationToken cancellationToken)
    {
        await SetConfiguration(auditStreamConfiguration, cancellationToken);
    }

    public IAuditStreamConfiguration GetStreamConfiguration() => GetProperty(p => p.StreamConfiguration);
    public bool GetActive() => GetProperty(p => p.Active);

    public void SetActive(bool active) => SetProperty(p => p.Active = active);
    public void SetDescription(string description) => SetProperty(p => p.Description = description);
}
