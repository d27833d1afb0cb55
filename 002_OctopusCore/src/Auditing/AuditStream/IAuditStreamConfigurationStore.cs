/*
 * Persists audit stream settings: the configuration is saved asynchronously, while the active flag
 * and description are read and written synchronously.
 */
namespace Octopus.Core.Auditing.AuditStream;

public interface IAuditStreamConfigurationStore
{
    Task Set(AuditStreamConfiguration auditStreamConfiguration, CancellationToken cancellationToken);
    IAuditStreamConfiguration GetStreamConfiguration();
    bool GetActive();
    void SetActive(bool active);
    void SetDescription(string description);
}
