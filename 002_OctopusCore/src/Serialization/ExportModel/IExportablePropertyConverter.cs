/*
 * Static abstract Export and Import convert a property to and from its export-model form, one
 * method for each direction.
 */
namespace Octopus.Core.Serialization.ExportModel
{
    public interface IExportablePropertyConverter<TEntityProperty, TExportModelProperty>
    {
        static abstract TEntityProperty Import(TExportModelProperty input);
        static abstract TExportModelProperty Export(TEntityProperty input);
    }
}
