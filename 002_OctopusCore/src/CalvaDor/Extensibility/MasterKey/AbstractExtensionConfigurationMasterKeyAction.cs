using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Extensibility.MasterKey;

/// <summary>
/// Base of the master key actions on an extension's single settings document: a derived action
/// names the document and overrides DoRotate or DoReset to change its secrets; the document is
/// stored again either way, which encrypts its secrets with the key in force.
/// </summary>
public abstract class AbstractExtensionConfigurationMasterKeyAction<T> : IMasterKeyAction
    where T : ExtensionConfigurationDocument
{
    readonly IMasterKeyActionExtensionConfigurationDocumentStore store;

    protected AbstractExtensionConfigurationMasterKeyAction(IMasterKeyActionExtensionConfigurationDocumentStore store)
    {
        this.store = store;
    }

    protected abstract string Id { get; }

    /// <summary>
    /// Lets a derived action pass over the document; it still counts as looked at.
    /// </summary>
    protected virtual bool ShouldHandle(T config) => true;

    protected virtual void DoRotate(T config)
    {
    }

    protected virtual void DoReset(T config)
    {
    }

    public virtual async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
        => await Handle(false, cancellationToken);

    public virtual async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
        => await Handle(true, cancellationToken);

    async Task<MasterKeyActionResult> Handle(bool rotate, CancellationToken cancellationToken)
    {
        var result = new MasterKeyActionResult(typeof(T), 1);
        var config = await store.GetOrNull<T>(Id, cancellationToken);
        if (config == null || !ShouldHandle(config))
            return result;

        if (rotate)
            DoRotate(config);
        else
            DoReset(config);

        await store.Update(config, cancellationToken);
        return result.WithDocument(config);
    }
}
