/*
 * Declares a command that executes against a posted license edit model.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Licenses
{
    public interface ISaveLicenseCommand
    {
        void Execute(EditLicensePostModel model);
    }
}
