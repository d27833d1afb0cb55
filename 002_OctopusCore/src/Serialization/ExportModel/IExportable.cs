/*
 * Pairs an instance Export with a static Import, and forwards the untyped Export to the typed one.
 */
namespace Octopus.Core.Serialization.ExportModel;

public interface IExportable<out TEntity, TExportModel> : IExportable
{
    static abstract TEntity Import(TExportModel other);

    TExportModel Export();

    object IExportable.Export() => this.Export()!;
}
